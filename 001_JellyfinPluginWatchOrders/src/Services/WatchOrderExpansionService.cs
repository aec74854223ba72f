/*
 * Resolves stored watch-order entries to Jellyfin items by provider IDs, series positions and
 * remembered item IDs, and expands them for playback, browsing and artwork. Each public method
 * takes one snapshot of the shared ResolutionContext at its start, so every lookup within that
 * call reads the same caches. Library events for movies, episodes, series, seasons and box sets
 * swap in a fresh context, which discards all cached matches. Browsing also writes any newly
 * resolved item IDs back to the store, so later calls can try a direct ID lookup before searching
 * by provider ID. Visibility is checked per user, and a null user skips every access check.
 */
using System.Linq;
using System.Text.Json;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Models;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// Expands persisted watch-order references against the current Jellyfin library.
/// </summary>
public sealed class WatchOrderExpansionService
{
    private readonly WatchOrderStore store;
    private readonly ILibraryManager libraryManager;
    /// <summary>
    /// Replaced as a whole rather than cleared, so a reader holding the old context keeps a
    /// consistent set of caches while new calls get empty ones.
    /// </summary>
    private ResolutionContext _resolution;
    /// <summary>
    /// Volatile read pairs with the volatile write in InvalidateMedia, so a thread sees a newly
    /// swapped context without any locking.
    /// </summary>
    private ResolutionContext Resolution => System.Threading.Volatile.Read(ref _resolution);

    /// <summary>
    /// Initializes a new instance of the <see cref="WatchOrderExpansionService"/> class.
    /// </summary>
    /// <param name="store">The watch-order store.</param>
    /// <param name="libraryManager">The Jellyfin library manager.</param>
    public WatchOrderExpansionService(WatchOrderStore store, ILibraryManager libraryManager)
    {
        this.store = store;
        this.libraryManager = libraryManager;
        // Starts with empty caches; they fill lazily as references are resolved.
        _resolution = new ResolutionContext(libraryManager);
        // All three events go to the same handler, so adding, removing or updating a relevant item
        // has the same effect on the caches.
        libraryManager.ItemAdded += (_, args) => InvalidateMedia(args.Item);
        libraryManager.ItemRemoved += (_, args) => InvalidateMedia(args.Item);
        libraryManager.ItemUpdated += (_, args) => InvalidateMedia(args.Item);
    }

    /// <summary>
    /// Drops cached matches and the series index when a media item is added, updated or removed, so
    /// references never resolve against stale data across a library scan.
    /// </summary>
    private void InvalidateMedia(MediaBrowser.Controller.Entities.BaseItem item)
    {
        // Only kinds this service ever resolves trigger a reset; an image or audio change leaves
        // the caches in place.
        var kind = item.GetBaseItemKind();
        if (kind is BaseItemKind.Movie or BaseItemKind.Episode or BaseItemKind.Series
            or BaseItemKind.Season or BaseItemKind.BoxSet)
        {
            System.Threading.Volatile.Write(ref _resolution, new ResolutionContext(libraryManager));
        }
    }

    /// <summary>
    /// Gets the logical media items for a persisted entry.
    /// </summary>
    /// <param name="entryId">The entry identifier.</param>
    /// <param name="user">The user whose access controls apply.</param>
    /// <returns>Zero or more Jellyfin media items.</returns>
    public IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem> GetEntryMedia(Guid entryId, User? user)
    {
        var entry = store.GetEntry(entryId);
        if (entry is null)
        {
            return [];
        }

        // Captured once so the leaf, folder and container paths below all share one cache
        // snapshot.
        var context = Resolution;
        if (WatchOrderEntryTypes.IsLeaf(entry.Type))
        {
            var item = ResolveLeaf(entry, user, context);
            return item is null ? [] : [item];
        }

        if (entry.Type == "folder")
        {
            // Only direct children are taken, and each goes through ResolveLeaf, so a child that
            // cannot be found or that the user cannot see is dropped from the result.
            return store.GetEntries(entry.OrderId)
                .Where(child => child.ParentEntryId == entry.Id)
                .Select(child => ResolveLeaf(child, user, context))
                .OfType<MediaBrowser.Controller.Entities.BaseItem>()
                .ToArray();
        }

        // Show, season and collection entries expand into several items; any other type yields an
        // empty list.
        return ExpandContainer(entry, user, context);
    }

    /// <summary>
    /// Gets entries beneath a parent with presentation metadata and non-destructive availability.
    /// </summary>
    public IReadOnlyList<(WatchOrderEntryRecord Entry, MediaBrowser.Controller.Entities.BaseItem? Item, EntryAvailability Availability)> GetEntriesForBrowsing(
        Guid orderId,
        Guid? parentId,
        User? user)
    {
        var entries = store.GetEntries(orderId)
            .Where(entry => entry.ParentEntryId == parentId)
            .ToArray();
        var context = Resolution;
        // Runs before the cards are built, so resolutions found here are stored even though this
        // call does not read them back from the store.
        PersistResolvedJellyfinItemIds(entries, context);
        // Resolve each leaf once and reuse the same item for both availability and the card.
        return entries
            .Select(entry =>
            {
                if (entry.Type == "folder")
                {
                    return (entry, (MediaBrowser.Controller.Entities.BaseItem?)null, EntryAvailability.Available);
                }

                if (entry.Type == "season")
                {
                    // A season entry can span several source seasons, so it gets no single card
                    // item.
                    var sources = ResolveSeasons(entry, user);
                    // The best state across sources wins: any available source makes the entry
                    // Available, otherwise any missing source makes it Missing. With no sources at
                    // all, both checks fail and the result is Restricted.
                    var availability = sources.Any(source => source.Availability == EntryAvailability.Available)
                        ? EntryAvailability.Available
                        : sources.Any(source => source.Availability == EntryAvailability.Missing)
                            ? EntryAvailability.Missing
                            : EntryAvailability.Restricted;
                    return (entry, (MediaBrowser.Controller.Entities.BaseItem?)null, availability);
                }

                // A null user is passed so that a hidden item still comes back, which lets the
                // next step report Restricted instead of Missing.
                var item = WatchOrderEntryTypes.IsLeaf(entry.Type)
                    ? ResolveLeaf(entry, null, context)
                    : ResolveReference(entry, ExpectedKinds(entry.Type), context);
                var itemAvailability = item is null ? EntryAvailability.Missing :
                    user is null || item.IsVisible(user, false) ? EntryAvailability.Available : EntryAvailability.Restricted;
                // Only an available leaf carries its item for the card; show and collection
                // entries report availability with a null item.
                return (entry, itemAvailability == EntryAvailability.Available && WatchOrderEntryTypes.IsLeaf(entry.Type) ? item : null, itemAvailability);
            })
            .ToArray();
    }

    /// <summary>
    /// Gets a visible item with artwork for a persisted order.
    /// </summary>
    public MediaBrowser.Controller.Entities.BaseItem? GetArtworkItemForOrder(Guid orderId)
    {
        var order = store.GetOrder(orderId);
        // An explicit artwork source is used only when it parses as a GUID, still exists and has
        // an image; otherwise the root entries are searched.
        if (order is not null
            && Guid.TryParse(order.ArtworkSource, out var sourceId)
            && libraryManager.GetItemById(sourceId) is { } source
            && HasArtwork(source))
        {
            return source;
        }

        // Root entries are tried in display order, and the first one that yields artwork is used.
        foreach (var entry in Root(store.GetEntries(orderId)))
        {
            var item = GetArtworkItem(entry);
            if (item is not null)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets a visible item with artwork for an entry.
    /// </summary>
    public MediaBrowser.Controller.Entities.BaseItem? GetArtworkItem(Guid entryId)
    {
        var entry = store.GetEntry(entryId);
        return entry is null ? null : GetArtworkItem(entry);
    }

    private MediaBrowser.Controller.Entities.BaseItem? GetArtworkItem(WatchOrderEntryRecord entry)
    {
        if (entry.Type == "season")
        {
            var sources = ResolveSeasons(entry, null);
            // Source seasons are tried in the order the selection parts first mention them. For
            // each one, the season image comes first, then the show's, then the first episode that
            // has one.
            foreach (var sourceIndex in SeasonSelection.FromJson(entry.SelectionJson).Parts.Select(part => part.SourceIndex).Distinct())
            {
                var source = sources[sourceIndex];
                if (HasArtwork(source.Season))
                {
                    return source.Season;
                }

                if (HasArtwork(source.Show))
                {
                    return source.Show;
                }

                var episode = source.Season is null ? null : Resolution.EpisodesForSeason(source.Season).FirstOrDefault(HasArtwork);
                if (episode is not null)
                {
                    return episode;
                }
            }

            return null;
        }

        if (entry.Type == "folder")
        {
            // Recurses, so nested folders are searched depth first until some descendant yields
            // artwork.
            foreach (var child in store.GetEntries(entry.OrderId).Where(child => child.ParentEntryId == entry.Id))
            {
                var item = GetArtworkItem(child);
                if (item is not null)
                {
                    return item;
                }
            }

            return null;
        }

        var context = Resolution;
        var selected = WatchOrderEntryTypes.IsLeaf(entry.Type)
            ? ResolveLeaf(entry, null, context)
            : ResolveReference(entry, ExpectedKinds(entry.Type), context);
        if (HasArtwork(selected))
        {
            return selected;
        }

        // Falls back up the parent chain: for an episode this is its season and then its series,
        // each looked up by ParentId.
        var season = selected is null ? null : libraryManager.GetItemById(selected.ParentId);
        if (HasArtwork(season))
        {
            return season;
        }

        var series = season is null ? null : libraryManager.GetItemById(season.ParentId);
        return HasArtwork(series) ? series : null;
    }

    /// <summary>
    /// An item counts as having artwork if its first primary or first backdrop image has a
    /// non-empty path; a null item always counts as having none.
    /// </summary>
    private static bool HasArtwork(MediaBrowser.Controller.Entities.BaseItem? item)
        => item?.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Primary, 0)?.Path is { Length: > 0 }
            || item?.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Backdrop, 0)?.Path is { Length: > 0 };

    private MediaBrowser.Controller.Entities.BaseItem? ResolveLeaf(WatchOrderEntryRecord entry, User? user, ResolutionContext context)
    {
        // The remembered item ID or provider IDs are tried first; the series-position lookup is a
        // fallback for episodes only.
        var item = ResolveReference(entry, ExpectedKinds(entry.Type), context);
        if (item is null && entry.Type == "episode")
        {
            item = ResolveEpisodeBySeriesPosition(entry, context);
        }

        // With a user, a hidden item becomes null, so callers cannot tell it apart from a missing
        // one; GetEntriesForBrowsing passes null for that reason.
        return item is null || user is not null && !item.IsVisible(user, false) ? null : item;
    }

    private IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem> ExpandContainer(WatchOrderEntryRecord entry, User? user, ResolutionContext context)
    {
        return entry.Type switch
        {
            "show" => ExpandShow(entry, user, context),
            "season" => GetSeasonItems(entry, user).Select(slot => slot.Item).OfType<MediaBrowser.Controller.Entities.BaseItem>().ToArray(),
            "collection" => ExpandCollection(entry, user, context),
            _ => []
        };
    }

    private IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem> ExpandShow(
        WatchOrderEntryRecord entry,
        User? user,
        ResolutionContext context)
    {
        // Both a missing series and a hidden series give an empty list.
        if (ResolveReference(entry, [BaseItemKind.Series], context) is not MediaBrowser.Controller.Entities.Folder series
            || user is not null && !series.IsVisible(user, false))
        {
            return [];
        }

        // Season 0 is matched through IncludesSpecial, while all other seasons go through
        // Includes; seasons with no index number are never returned.
        var selection = NumberSelection.FromJson(entry.SelectionJson, true);
        return context.SeasonsForShow(series)
            .Where(season => user is null || season.IsVisible(user, false))
            .Where(season => season.IndexNumber is int number && (number == 0 ? selection.IncludesSpecial : selection.Includes(number)))
            .OrderBy(season => season.IndexNumber)
            .ThenBy(season => season.SortName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Gets a season's episodes in episode-number order, hiding any episode the user cannot see.
    /// </summary>
    /// <param name="season">The Jellyfin season folder.</param>
    /// <param name="user">The user whose access controls apply.</param>
    /// <returns>The episodes to play.</returns>
    public IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem> GetSeasonEpisodes(
        MediaBrowser.Controller.Entities.Folder season,
        User? user)
    {
        // Episodes with no number are placed last via int.MaxValue, and ties are broken by sort
        // name, ignoring case.
        return Resolution.EpisodesForSeason(season)
            .Where(episode => user is null || episode.IsVisible(user, false))
            .OrderBy(episode => episode.IndexNumber ?? int.MaxValue)
            .ThenBy(episode => episode.SortName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Gets the unique episode slots of a season entry, including missing ones.
    /// </summary>
    public IReadOnlyList<SeasonBrowseItem> GetSeasonItems(WatchOrderEntryRecord entry, User? user)
    {
        var selection = SeasonSelection.FromJson(entry.SelectionJson);
        // withEpisodes is set so each source comes with its episode list and LastEpisode, which
        // the expansion below needs.
        var sources = ResolveSeasons(entry, user, withEpisodes: true);
        var result = new System.Collections.Generic.List<SeasonBrowseItem>();
        MediaBrowser.Controller.Entities.BaseItem? previousItem = null;
        SeasonEpisodeSlot? previousSlot = null;
        // Expand receives a lookup from source index to that source's LastEpisode and yields one
        // slot per selected episode number.
        foreach (var slot in selection.Expand(index => sources[index].LastEpisode))
        {
            var source = sources[slot.SourceIndex];
            // A restricted source contributes no slots at all, not even missing ones.
            if (source.Availability == EntryAvailability.Restricted)
            {
                continue;
            }

            // An exact episode number wins; otherwise a multipart episode whose range covers the number.
            var item = source.Episodes.FirstOrDefault(episode => episode.IndexNumber == slot.EpisodeNumber)
                ?? source.Episodes.FirstOrDefault(episode => episode.IndexNumber <= slot.EpisodeNumber
                    && EpisodeEnd(episode) >= slot.EpisodeNumber);
            // A multipart episode covering several numbers is shown once. For example, if one
            // episode has IndexNumber 3 and IndexNumberEnd 4, slot E3 matches it exactly and slot
            // E4 matches it by range. E4 then has the same item, the same source and the previous
            // number plus one, so it is skipped.
            var continuing = item is not null && previousItem is not null && item.Id == previousItem.Id
                && previousSlot?.SourceIndex == slot.SourceIndex
                && previousSlot.EpisodeNumber + 1 == slot.EpisodeNumber;
            // Updated before the visibility check, so the continuation test compares against the
            // raw previous match even when that match was hidden.
            previousItem = item;
            previousSlot = slot;
            if (continuing || item is not null && user is not null && !item.IsVisible(user, false))
            {
                continue;
            }

            var seasonSource = selection.Seasons[slot.SourceIndex];
            // Without a resolved show, the label falls back to the provider ID, preferring TMDb
            // over IMDb. For example, a show named Show with season 1 and slot 5 gives Show
            // S01E05.
            var seriesName = source.Show?.Name
                ?? (string.IsNullOrEmpty(seasonSource.TmdbId) ? "IMDb " + seasonSource.ImdbId : "TMDb " + seasonSource.TmdbId);
            result.Add(new SeasonBrowseItem(
                slot.SourceIndex,
                slot.EpisodeNumber,
                item,
                $"{seriesName} S{seasonSource.SeasonNumber:D2}E{slot.EpisodeNumber:D2}"));
        }

        return result;
    }

    private IReadOnlyList<ResolvedSeason> ResolveSeasons(WatchOrderEntryRecord entry, User? user, bool withEpisodes = false)
    {
        var context = Resolution;
        return SeasonSelection.FromJson(entry.SelectionJson).Seasons.Select(source =>
        {
            // A null ID is passed as an empty string, which Resolve skips as blank.
            var series = context.Resolve(source.TmdbId ?? string.Empty, source.ImdbId ?? string.Empty, BaseItemKind.Series) as MediaBrowser.Controller.Entities.Folder;
            var season = series is null ? null : context.ResolveBySeriesPosition(series, BaseItemKind.Season, source.SeasonNumber) as MediaBrowser.Controller.Entities.Folder;
            // Restricted if either the series or the season is hidden. Otherwise the source is
            // Missing when the season did not resolve, which includes an unresolved series.
            var restricted = user is not null
                && ((series is not null && !series.IsVisible(user, false)) || (season is not null && !season.IsVisible(user, false)));
            var availability = restricted ? EntryAvailability.Restricted : season is null ? EntryAvailability.Missing : EntryAvailability.Available;
            // Episodes are loaded only on request and never for a restricted source, so browsing
            // availability does not walk episode trees.
            var episodes = withEpisodes && season is not null && !restricted
                ? context.EpisodesForSeason(season)
                : [];
            // The highest episode number the user can see, counting multipart ends. Episodes 1, 2
            // and a 3–4 multipart give 4, and no visible episodes give 0.
            var last = episodes
                .Where(item => user is null || item.IsVisible(user, false))
                .Select(EpisodeEnd)
                .DefaultIfEmpty(0)
                .Max();
            return new ResolvedSeason(series, season, episodes, availability, last);
        }).ToArray();
    }

    /// <summary>
    /// Gets the last episode number a Jellyfin episode covers, counting the end of a multipart episode.
    /// </summary>
    private static int EpisodeEnd(MediaBrowser.Controller.Entities.BaseItem episode)
        => episode is Episode multipart ? multipart.IndexNumberEnd ?? multipart.IndexNumber ?? 0 : episode.IndexNumber ?? 0;

    private IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem> ExpandCollection(
        WatchOrderEntryRecord entry,
        User? user,
        ResolutionContext context)
    {
        if (ResolveReference(entry, [BaseItemKind.BoxSet], context) is not MediaBrowser.Controller.Entities.Folder collection)
        {
            return [];
        }

        // The selection JSON is read as a list of TMDb IDs to exclude, compared case-sensitively
        // against each movie's Tmdb provider ID.
        var blacklisted = TmdbListParser.FromJson(entry.SelectionJson).ToHashSet(StringComparer.Ordinal);
        // Only movie children are kept, and with a user both the linked-children query and the
        // explicit check apply access rules.
        var items = (user is null ? collection.GetLinkedChildren() : collection.GetLinkedChildren(user))
            .Where(item => item.GetBaseItemKind() == BaseItemKind.Movie)
            .Where(item => user is null || item.IsVisible(user, false))
            .Where(item => !blacklisted.Contains(GetTmdb(item)));
        // Any order other than alphabetical sorts by premiere date, with undated movies last and
        // ties broken by sort name.
        return entry.CollectionOrder == "alphabetical"
            ? items.OrderBy(item => item.SortName, StringComparer.OrdinalIgnoreCase).ToArray()
            : items.OrderBy(item => item.PremiereDate ?? DateTime.MaxValue).ThenBy(item => item.SortName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private MediaBrowser.Controller.Entities.BaseItem? ResolveReference(
        WatchOrderEntryRecord entry,
        BaseItemKind[] expectedKinds,
        ResolutionContext context)
    {
        // A remembered item ID is trusted only if the item still exists and is of an expected
        // kind; otherwise a provider-ID lookup replaces it.
        if (entry.JellyfinItemId is { } cachedId)
        {
            var cached = libraryManager.GetItemById(cachedId);
            if (cached is not null && expectedKinds.Contains(cached.GetBaseItemKind()))
            {
                return cached;
            }
        }

        return context.Resolve(entry.TmdbId, entry.ImdbId, expectedKinds);
    }

    private static MediaBrowser.Controller.Entities.BaseItem? ResolveEpisodeBySeriesPosition(
        WatchOrderEntryRecord entry,
        ResolutionContext context)
    {
        // Needs both a season number and a resolvable series; the episode number itself is matched
        // inside ResolveBySeriesPosition.
        if (entry.SeasonNumber is null
            || context.Resolve(entry.SeriesTmdbId, entry.SeriesImdbId, BaseItemKind.Series) is not MediaBrowser.Controller.Entities.Folder series)
        {
            return null;
        }

        return context.ResolveBySeriesPosition(series, BaseItemKind.Episode, entry.SeasonNumber.Value, entry.EpisodeNumber);
    }

    private void PersistResolvedJellyfinItemIds(IEnumerable<WatchOrderEntryRecord> entries, ResolutionContext context)
    {
        Dictionary<Guid, Guid> resolved = [];
        foreach (var entry in entries)
        {
            // Season entries are skipped because they may span several source seasons and have no
            // single item to remember.
            if (entry.Type == "season")
            {
                continue;
            }

            var expectedKinds = ExpectedKinds(entry.Type);
            // Folders and unknown types have no expected kinds and are never resolved.
            if (expectedKinds.Length == 0)
            {
                continue;
            }

            // Lookups happen only when no valid remembered ID exists, so repeated browsing stores
            // nothing new once IDs are in place.
            var current = entry.JellyfinItemId is { } cachedId ? libraryManager.GetItemById(cachedId) : null;
            if (current is null || !expectedKinds.Contains(current.GetBaseItemKind()))
            {
                // Leaves go through ResolveLeaf, which adds the episode position fallback;
                // containers use a plain provider lookup.
                var item = WatchOrderEntryTypes.IsLeaf(entry.Type)
                    ? ResolveLeaf(entry, null, context)
                    : context.Resolve(entry.TmdbId, entry.ImdbId, expectedKinds);
                if (item is not null)
                {
                    resolved[entry.Id] = item.Id;
                }
            }
        }

        // Called even with an empty map; synchronization is queued only when something was
        // actually resolved.
        store.SaveResolvedJellyfinItemIds(resolved);
        if (resolved.Count > 0)
        {
            Native.NativeWatchOrderSyncService.Current?.QueueSynchronization();
        }
    }

    private static IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem> Descendants(
        MediaBrowser.Controller.Entities.Folder folder,
        BaseItemKind kind)
    {
        // Walks the whole subtree, so a series yields its seasons and episodes at any depth and
        // the kind filter keeps just one kind.
        return folder.GetRecursiveChildren()
            .Where(item => item.GetBaseItemKind() == kind)
            .ToArray();
    }

    /// <summary>
    /// Top-level entries in display order, with Id as a tiebreak so equal sort indexes still give a
    /// stable order.
    /// </summary>
    private static IEnumerable<WatchOrderEntryRecord> Root(IEnumerable<WatchOrderEntryRecord> entries)
        => entries.Where(entry => entry.ParentEntryId is null).OrderBy(entry => entry.SortIndex).ThenBy(entry => entry.Id);

    private static BaseItemKind[] ExpectedKinds(string type)
    {
        return type switch
        {
            "movie" => [BaseItemKind.Movie],
            "episode" => [BaseItemKind.Episode],
            "show" => [BaseItemKind.Series],
            "collection" => [BaseItemKind.BoxSet],
            _ => []
        };
    }

    private static string GetTmdb(MediaBrowser.Controller.Entities.BaseItem item)
        => item.ProviderIds?.GetValueOrDefault("Tmdb") ?? string.Empty;

    /// <summary>
    /// One resolved source season of a season entry. Episodes is empty unless requested, and
    /// LastEpisode counts only visible episodes.
    /// </summary>
    private sealed record ResolvedSeason(
        MediaBrowser.Controller.Entities.Folder? Show,
        MediaBrowser.Controller.Entities.Folder? Season,
        IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem> Episodes,
        EntryAvailability Availability,
        int LastEpisode);

    /// <summary>
    /// Holds per-snapshot lookup caches; it is never cleared in place and is only discarded whole
    /// by InvalidateMedia.
    /// </summary>
    private sealed class ResolutionContext
    {
        private readonly MediaBrowser.Controller.Library.ILibraryManager manager;
        /// <summary>
        /// Keyed by provider, ID value and expected kinds; empty results are cached too, so a
        /// reference with no match is not queried again until the next reset.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, MediaBrowser.Controller.Entities.BaseItem[]> _matches = new();
        /// <summary>
        /// Keyed by a series or season ID together with a kind, so a series' seasons, a series'
        /// episodes and a season's episodes are cached separately.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(Guid SeriesId, BaseItemKind Kind), IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem>> _seriesItems = new();

        public ResolutionContext(ILibraryManager manager)
        {
            this.manager = manager;
        }

        public MediaBrowser.Controller.Entities.BaseItem? Resolve(string tmdbId, string imdbId, params BaseItemKind[] expectedKinds)
        {
            // TMDb is tried before IMDb, and IMDb is consulted only when TMDb is blank or has no
            // match.
            foreach (var (provider, value) in new[] { ("Tmdb", tmdbId), ("Imdb", imdbId) })
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                // The kinds are part of the key because the same provider ID can resolve to
                // different items when different kinds are requested.
                var key = $"{provider}:{value}:{string.Join(",", expectedKinds)}";
                // GetOrAdd may run the query more than once under a race, but only one array is
                // kept; the kind filter is applied again on the cached result.
                var match = _matches.GetOrAdd(key, _ => manager.GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery
                {
                    Recursive = true,
                    HasAnyProviderId = new Dictionary<string, string> { [provider] = value },
                    IncludeItemTypes = expectedKinds
                }).ToArray()).FirstOrDefault(item => expectedKinds.Contains(item.GetBaseItemKind()));

                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        public MediaBrowser.Controller.Entities.BaseItem? ResolveBySeriesPosition(
            MediaBrowser.Controller.Entities.Folder series,
            BaseItemKind kind,
            int seasonNumber,
            int? episodeNumber = null)
        {
            // Seasons match on their own index number. Episodes match when their season number
            // equals seasonNumber and their range covers episodeNumber, so a request for E4 finds
            // an episode numbered 3 to 4.
            return _seriesItems.GetOrAdd((series.Id, kind), _ => Descendants(series, kind))
                .FirstOrDefault(item => kind == BaseItemKind.Season
                    ? item.IndexNumber == seasonNumber
                    : item.ParentIndexNumber == seasonNumber
                        && item.IndexNumber <= episodeNumber
                        && EpisodeEnd(item) >= episodeNumber);
        }

        /// <summary>
        /// Gets the episodes beneath a season, cached per season.
        /// </summary>
        public IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem> EpisodesForSeason(
            MediaBrowser.Controller.Entities.Folder season)
        {
            // Uses the season's own ID as the key, so these entries never clash with the
            // per-series episode lists used by ResolveBySeriesPosition.
            return _seriesItems.GetOrAdd((season.Id, BaseItemKind.Episode), _ => Descendants(season, BaseItemKind.Episode));
        }

        /// <summary>
        /// Gets the seasons beneath a series, cached per series.
        /// </summary>
        public IReadOnlyList<MediaBrowser.Controller.Entities.BaseItem> SeasonsForShow(
            MediaBrowser.Controller.Entities.Folder show)
        {
            return _seriesItems.GetOrAdd((show.Id, BaseItemKind.Season), _ => Descendants(show, BaseItemKind.Season));
        }
    }
}
