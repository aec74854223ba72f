/*
 * Defines the request records that carry watch order entry data into the plugin, and the set of
 * allowed entry type strings; the import and create records each wrap a
 * WatchOrderEntryWriteRequest, the move record lists entry ids, and the type helpers sort entry
 * types into containers and leaves.
 */
using Jellyfin.Plugin.WatchOrders.Services;

namespace Jellyfin.Plugin.WatchOrders.Models;

public sealed record WatchOrderEntryWriteRequest(
    string Type,
    string DisplayName,
    string? JellyfinItemId,
    string? TmdbId,
    string? ImdbId,
    string? SeriesTmdbId,
    string? SeriesImdbId,
    int? SeasonNumber,
    int? EpisodeNumber,
    string Selection,
    string CollectionOrder,
    IReadOnlyList<SeasonSource>? Seasons = null);

public sealed record WatchOrderReorderRequest(IReadOnlyList<string> Ids);

public sealed record WatchOrderBrowsingRequest(bool ShowMissingItems);

public sealed record WatchOrderEntryImportRequest(string? Id, string? ParentEntryId, WatchOrderEntryWriteRequest Entry);

public sealed record WatchOrderEntryCreateRequest(string? ParentEntryId, string? BeforeEntryId, WatchOrderEntryWriteRequest Entry);

public sealed record WatchOrderEntryMoveRequest(string ParentEntryId, IReadOnlyList<string>? EntryIds);

/// <summary>
/// Known watch order entry node types (must match client).
/// </summary>
public static class WatchOrderEntryTypes
{
    public const string Movie = "movie";
    public const string Episode = "episode";
    public const string Show = "show";
    public const string Season = "season";
    public const string Collection = "collection";
    public const string Folder = "folder";

    /// <summary>
    /// Lookups are ordinal and case-sensitive, so "Movie" is not a known type.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        [Movie, Episode, Show, Season, Collection, Folder],
        StringComparer.Ordinal);

    /// <summary>
    /// This test also compares exactly, and any string outside the six constants counts as neither
    /// container nor leaf.
    /// </summary>
    public static bool IsContainer(string type) => type is Show or Season or Collection or Folder;

    public static bool IsLeaf(string type) => type is Movie or Episode;
}
