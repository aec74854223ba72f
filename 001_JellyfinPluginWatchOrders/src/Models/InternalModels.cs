/*
 * Immutable positional records carrying write input for orders and sets, a stored entry row, and a
 * per-user set preference. Being records, they compare by value across all of their fields.
 */
using System;

namespace Jellyfin.Plugin.WatchOrders.Models;

public sealed record WatchOrderOrderWriteRequest(
    string Name,
    string? Description,
    string? ArtworkSource);

public sealed record WatchOrderSetWriteRequest(
    string Name,
    string? Description,
    string? ArtworkSource,
    string? Visibility);

/// <summary>
/// The nullable fields, such as ParentEntryId, the external ids and the season and episode numbers,
/// may each be null independently, since the record enforces no rules among them.
/// </summary>
public sealed record WatchOrderEntryRecord(
    Guid Id,
    Guid OrderId,
    Guid? ParentEntryId,
    int SortIndex,
    string Type,
    string DisplayName,
    Guid? JellyfinItemId,
    string? TmdbId,
    string? ImdbId,
    string? SeriesTmdbId,
    string? SeriesImdbId,
    int? SeasonNumber,
    int? EpisodeNumber,
    string? SelectionJson,
    string? CollectionOrder,
    DateTime CreatedUtc,
    DateTime UpdatedUtc);

public sealed record WatchOrderSetPreferenceRecord(
    Guid SetId,
    Guid UserId,
    bool Hidden,
    DateTime UpdatedUtc);
