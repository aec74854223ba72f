using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// A season taken from a source TMDb (or IMDb) series.
/// </summary>
public sealed record SeasonSource(string TmdbId, string ImdbId, [property: JsonRequired] int SeasonNumber, string Alias);
