/*
 * Locates a season by optional TMDb/IMDb id and alias; JSON must supply SeasonNumber.
 */
using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.WatchOrders.Services;

public sealed record SeasonSource(
    string? TmdbId,
    string? ImdbId,
    [property: JsonRequired] int SeasonNumber,
    string? Alias);
