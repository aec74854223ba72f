/*
 * Turns stored watch-order entries (folders, movies, episodes, shows, seasons, collections) into
 * Jellyfin library items for browsing, leaf-item lists and poster artwork. Entries come from
 * WatchOrderStore. Each is matched first by its stored Jellyfin item id, then by TMDb or IMDb
 * provider ids, and for episodes by series, season and episode number. Provider lookups go through
 * one process-wide ResolutionContext cache, which library add, remove and update events for
 * movies, series, seasons, episodes and box sets discard so that the next request rebuilds it.
 * When an entry's stored item id is absent or stale and a lookup finds a match, the new id is
 * written back to the store and a native synchronization is queued.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Models;
using Jellyfin.Plugin.WatchOrders.Native;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>Expands saved order metadata into current Jellyfin items.</summary>
public sealed class WatchOrderExpansionService
{
    private readonly WatchOrderStore store;
    private readonly ILibraryManager libraryManager;

    /// <summary>Initializes a new instance of the <see cref="WatchOrderExpansionService"/> class.</summary>
    /// <param name="store">The metadata store.</param>
    /// <param name="libraryManager">The Jellyfin library manager.</param>
    public WatchOrderExpansionService(WatchOrderStore store, ILibraryManager libraryManager)
    {
        this.store = store;
        this.libraryManager = libraryManager;
        // Each library add, remove or update runs InvalidateMedia, so the next
        // ResolutionContext.Create after a relevant change starts with empty caches.
        libraryManager.ItemAdded += (_, args) => InvalidateMedia(args.Item);
        libraryManager.ItemRemoved += (_, args) => InvalidateMedia(args.Item);
        libraryManager.ItemUpdated += (_, args) => InvalidateMedia(args.Item);
    }

    private static void InvalidateMedia(BaseItem item)
    {
        // Only the kinds these lookups can return reset the cache; changes to any other kind leave
        // it in place.
        if (item.GetBaseItemKind() is BaseItemKind.Movie or BaseItemKind.Series or BaseItemKind.Season or BaseItemKind.Episode or BaseItemKind.BoxSet)
        {
            ResolutionContext.Invalidate();
        }
    }

    /// <summary>Resolves an entry's media children without materializing every descendant season.</summary>
    /// <param name="entryId">The entry identifier.</param>
    /// <param name="user">The Jellyfin user.</param>
    /// <returns>The visible leaf items.</returns>
    public IReadOnlyList<BaseItem> GetStructuredLeafItems(Guid entryId, User user)
    {
        // An unknown entry id yields an empty list rather than null.
        var entry = this.store.GetEntry(entryId);
        if (entry is null)
        {
            return Array.Empty<BaseItem>();
        }

        var entries = this.store.GetEntries(entry.OrderId);
        // The context is built from the requested entry alone; when that entry needs no lookup it
        // is ResolutionContext.Empty, and ResolveReference then falls back to the shared cache on
        // demand.
        var context = this.CreateResolutionContext([entry]);
        // Shows, seasons and collections expand through ExpandContainer; a movie or episode entry
        // reaches its default branch and yields an empty list.
        if (entry.Type != "folder")
        {
            return this.ExpandContainer(entry, user, context);
        }

        // A folder yields its direct children in SortIndex order, each resolved as a movie or
        // episode leaf; children that do not resolve or are hidden from the user are dropped, and
        // grandchildren are not visited.
        return
        [
            .. entries
                .Where(child => child.ParentEntryId == entry.Id)
                .OrderBy(child => child.SortIndex)
                .Select(child => this.ResolveLeaf(child, user, context))
                .OfType<BaseItem>()
        ];
    }

    /// <summary>Resolves only the entries visible directly below a parent entry.</summary>
    /// <param name="orderId">The order identifier.</param>
    /// <param name="parentId">The parent entry identifier, or null for root entries.</param>
    /// <param name="user">The Jellyfin user.</param>
    /// <returns>The direct children with their resolved leaf items and availability.</returns>
    public IReadOnlyList<(WatchOrderEntryRecord Entry, BaseItem? Item, EntryAvailability Availability)> GetEntriesForBrowsing(
        Guid orderId,
        Guid? parentId,
        User user)
    {
        // Only the direct children of parentId are loaded, and a null parentId selects root
        // entries; the lookup context and any id write-back cover just these entries.
        var allEntries = this.store.GetEntries(orderId).Where(entry => entry.ParentEntryId == parentId).ToArray();
        var context = this.CreateResolutionContext(allEntries);
        return
        [
            .. allEntries
                .Where(entry => entry.ParentEntryId == parentId)
                .OrderBy(entry => entry.SortIndex)
                .Select(entry =>
                {
                    // Folders have no library item and are always reported as available.
                    if (entry.Type == "folder")
                    {
                        return (entry, (BaseItem?)null, EntryAvailability.Available);
                    }

                    // A season entry spans several source seasons. It is available if any source
                    // is available, otherwise missing if any is missing, otherwise restricted:
                    // sources (Missing, Restricted) give Missing, and an entry with no sources
                    // gives Restricted.
                    if (entry.Type == "season")
                    {
                        var seasons = this.ResolveSeasons(entry, user);
                        var seasonAvailability = seasons.Any(source => source.Availability == EntryAvailability.Available)
                            ? EntryAvailability.Available
                            : seasons.Any(source => source.Availability == EntryAvailability.Missing) ? EntryAvailability.Missing : EntryAvailability.Restricted;
                        return (entry, (BaseItem?)null, seasonAvailability);
                    }

                    // Leaves are resolved without a user so that a hidden item can be told apart
                    // from an absent one: null means Missing, a hidden match means Restricted.
                    var item = WatchOrderEntryTypes.IsLeaf(entry.Type)
                        ? this.ResolveLeaf(entry, null, context)
                        : this.ResolveReference(entry, ExpectedKinds(entry.Type), context);
                    var availability = item is null
                        ? EntryAvailability.Missing
                        : item.IsVisible(user) ? EntryAvailability.Available : EntryAvailability.Restricted;
                    // Only available movie and episode entries carry their item; show and
                    // collection entries report availability but return no item.
                    return (entry, availability == EntryAvailability.Available && WatchOrderEntryTypes.IsLeaf(entry.Type) ? item : null, availability);
                })
        ];
    }

    /// <summary>Resolves one poster-capable item for an order card.</summary>
    /// <param name="orderId">The order identifier.</param>
    /// <returns>The poster item, or null when no visible artwork candidate can be resolved.</returns>
    public BaseItem? GetArtworkItemForOrder(Guid orderId)
    {
        // An order's ArtworkSource takes precedence when it parses as a Guid and names an item
        // with a primary or backdrop image.
        var order = this.store.GetOrder(orderId);
        if (order is not null
            && Guid.TryParse(order.ArtworkSource, out var artworkItemId)
            && HasArtwork(this.libraryManager.GetItemById(artworkItemId)))
        {
            return this.libraryManager.GetItemById(artworkItemId);
        }

        // Otherwise root entries are tried in SortIndex then Id order, and the first one that
        // yields artwork wins.
        foreach (var root in Root(this.store.GetEntries(orderId)))
        {
            var artwork = this.GetArtworkItem(root);
            if (artwork is not null)
            {
                return artwork;
            }
        }

        return null;
    }

    /// <summary>Resolves artwork for one order card or its representative season.</summary>
    /// <param name="entryId">The entry identifier.</param>
    /// <returns>The poster item, or null when no artwork candidate can be resolved.</returns>
    public BaseItem? GetArtworkItem(Guid entryId)
    {
        var entry = this.store.GetEntry(entryId);
        return entry is null ? null : this.GetArtworkItem(entry);
    }

    private BaseItem? GetArtworkItem(WatchOrderEntryRecord entry)
    {
        // For a season entry, each source season used by the selection parts is tried once, in
        // order of first use. Each falls back from season poster to show poster to the first
        // episode with an image.
        if (entry.Type == "season")
        {
            // No user is passed, so hidden sources can still supply artwork. The list follows
            // selection.Seasons order, which is why sourceIndex indexes it directly.
            var ownedSeasons = this.ResolveSeasons(entry, null);
            foreach (var sourceIndex in SeasonSelection.FromJson(entry.SelectionJson).Parts.Select(part => part.SourceIndex).Distinct())
            {
                var source = ownedSeasons[sourceIndex];
                if (HasArtwork(source.Season))
                {
                    return source.Season;
                }
                if (HasArtwork(source.Show))
                {
                    return source.Show;
                }
                var firstEpisode = source.Season is null
                    ? null
                    : ResolutionContext.Create(this.libraryManager).EpisodesForSeason(source.Season).FirstOrDefault(HasArtwork);
                if (firstEpisode is not null)
                {
                    return firstEpisode;
                }
            }

            return null;
        }

        // Folders take artwork from the first child, in store order, whose own recursive lookup
        // succeeds.
        if (entry.Type == "folder")
        {
            foreach (var child in this.store.GetEntries(entry.OrderId).Where(child => child.ParentEntryId == entry.Id))
            {
                var childArtwork = this.GetArtworkItem(child);
                if (childArtwork is not null)
                {
                    return childArtwork;
                }
            }

            return null;
        }

        // Other entries try the stored id, then provider ids, then, for episodes, the series
        // position.
        var context = ResolutionContext.Create(this.libraryManager);
        var item = entry.JellyfinItemId is { } itemId ? this.libraryManager.GetItemById(itemId) : null;
        item ??= context.Resolve(entry.TmdbId, entry.ImdbId, ExpectedKinds(entry.Type));
        item ??= entry.Type == "episode"
            ? this.ResolveBySeriesPosition(entry, BaseItemKind.Episode, context)
            : null;

        if (HasArtwork(item))
        {
            return item;
        }

        // Without its own image the item borrows from its parent and then its grandparent by
        // ParentId, e.g. an episode falls back to its season and then its series.
        var season = item is null ? null : this.libraryManager.GetItemById(item.ParentId);
        if (HasArtwork(season))
        {
            return season;
        }

        var series = season is null ? null : this.libraryManager.GetItemById(season.ParentId);
        return HasArtwork(series) ? series : null;
    }

    private static bool HasArtwork(BaseItem? item)
    {
        // A primary image at index 0 with a non-empty path counts first, then a backdrop; a null
        // item has neither and returns false.
        var primaryImage = item?.GetImageInfo(ImageType.Primary, 0);
        if (primaryImage is not null && !string.IsNullOrEmpty(primaryImage.Path))
        {
            return true;
        }

        var backdrop = item?.GetImageInfo(ImageType.Backdrop, 0);
        return backdrop is not null && !string.IsNullOrEmpty(backdrop.Path);
    }

    /// <summary>Resolves one stored entry to a visible leaf item.</summary>
    private BaseItem? ResolveLeaf(WatchOrderEntryRecord entry, User? user, ResolutionContext context)
    {
        // Every type other than movie is matched as an episode.
        var expected = entry.Type == "movie" ? [BaseItemKind.Movie] : new[] { BaseItemKind.Episode };
        var item = this.ResolveReference(entry, expected, context);
        // Episodes not found by stored or provider id are matched by series provider ids plus
        // season and episode number.
        item ??= entry.Type == "episode"
            ? this.ResolveBySeriesPosition(entry, BaseItemKind.Episode, context)
            : null;
        // A null user skips the visibility check, which GetEntriesForBrowsing relies on to
        // separate missing from restricted.
        return item is null || (user is not null && !item.IsVisible(user)) ? null : item;
    }

    private IReadOnlyList<BaseItem> ExpandContainer(WatchOrderEntryRecord entry, User user, ResolutionContext context)
    {
        return entry.Type switch
        {
            "show" => this.ExpandShow(entry, user, context),
            "season" => this.GetSeasonItems(entry, user).Select(slot => slot.Item).OfType<BaseItem>().ToArray(),
            "collection" => this.ExpandCollection(entry, user, context),
            _ => Array.Empty<BaseItem>()
        };
    }

    private IReadOnlyList<BaseItem> ExpandShow(WatchOrderEntryRecord entry, User user, ResolutionContext context)
    {
        // An entry that does not resolve to a Series folder produces no seasons.
        if (this.ResolveReference(entry, [BaseItemKind.Series], context) is not Folder show)
        {
            return Array.Empty<BaseItem>();
        }

        var numbers = NumberSelection.FromJson(entry.SelectionJson, includeSpecialByDefault: true);
        // Season 0 is tested against IncludesSpecial and other numbered seasons against Includes;
        // seasons without an IndexNumber are left out, and the rest are ordered by number, then by
        // sort name ignoring case.
        return
        [
            .. Descendants(show, user, BaseItemKind.Season)
                .Where(season => season.IndexNumber is { } number
                    ? number == 0 ? numbers.IncludesSpecial : numbers.Includes(number)
                    : false)
                .OrderBy(season => season.IndexNumber ?? int.MaxValue)
                .ThenBy(season => season.SortName, StringComparer.OrdinalIgnoreCase)
        ];
    }

    /// <summary>Expands a season order into one ordered ownership item per logical slot.</summary>
    /// <param name="entry">The season entry.</param>
    /// <param name="user">The Jellyfin user.</param>
    /// <returns>Ordered items and exact episode provenance; missing logical slots remain null items.</returns>
    public IReadOnlyList<SeasonBrowseItem> GetSeasonItems(WatchOrderEntryRecord entry, User user)
    {
        // Sources are resolved with their episodes so that each logical slot can be matched to a
        // physical file.
        var selection = SeasonSelection.FromJson(entry.SelectionJson);
        var resolvedSources = this.ResolveSeasons(entry, user, withEpisodes: true);
        var items = new List<SeasonBrowseItem>();
        BaseItem? previousItem = null;
        SeasonEpisodeSlot? previousSlot = null;
        // Expand is given a function returning each source's LastEpisode, the highest visible
        // episode end number computed in ResolveSeasons.
        foreach (var slot in selection.Expand(index => resolvedSources[index].LastEpisode))
        {
            var source = resolvedSources[slot.SourceIndex];
            // Slots of a restricted source are dropped entirely, while slots of a missing source
            // stay as rows with a null item.
            if (source.Availability == EntryAvailability.Restricted)
            {
                continue;
            }

            // An exact IndexNumber match is preferred; otherwise a multi-episode file whose range
            // covers the slot is used, e.g. a file numbered 3 to 4 serves slot 4.
            var physicalItem = source.Episodes.FirstOrDefault(episode => episode.IndexNumber == slot.EpisodeNumber)
                ?? source.Episodes.FirstOrDefault(episode => episode.IndexNumber is { } start && start <= slot.EpisodeNumber && EpisodeEnd(episode) >= slot.EpisodeNumber);
            // Consecutive slots of one source that land on the same multi-episode file are listed
            // once: for a file covering E03–E04, slot 3 is kept and slot 4 is skipped.
            var duplicate = physicalItem is not null
                && physicalItem.Id == previousItem?.Id
                && previousSlot?.SourceIndex == slot.SourceIndex
                && previousSlot.EpisodeNumber + 1 == slot.EpisodeNumber;
            // The previous item and slot are updated before the skip checks, so a three-part file
            // covering E05–E07 collapses into the single E05 row.
            previousItem = physicalItem;
            previousSlot = slot;
            // An item the user may not see is dropped, unlike an unmatched slot, which stays with
            // a null item.
            if (duplicate || (physicalItem is not null && user is not null && !physicalItem.IsVisible(user)))
            {
                continue;
            }

            var providerSource = selection.Seasons[slot.SourceIndex];
            // When the show is not in the library, the label falls back to the source's TMDb id,
            // or to its IMDb id if TMDb is empty; season 1 slot 3 renders as S01E03.
            var seriesName = source.Show?.Name
                ?? (string.IsNullOrEmpty(providerSource.TmdbId) ? $"IMDb {providerSource.ImdbId}" : $"TMDb {providerSource.TmdbId}");
            items.Add(new SeasonBrowseItem(
                slot.SourceIndex,
                slot.EpisodeNumber,
                physicalItem,
                $"{seriesName} S{providerSource.SeasonNumber:D2}E{slot.EpisodeNumber:D2}"));
        }

        return items;
    }

    /// <summary>
    /// The returned list matches selection.Seasons one to one, so a slot's SourceIndex addresses
    /// both.
    /// </summary>
    private IReadOnlyList<ResolvedSeason> ResolveSeasons(WatchOrderEntryRecord entry, User? user, bool withEpisodes = false)
    {
        var context = ResolutionContext.Create(this.libraryManager);
        return [.. SeasonSelection.FromJson(entry.SelectionJson).Seasons.Select(source =>
        {
            // Each source show is looked up by its TMDb and then its IMDb id, and its season by
            // IndexNumber among that show's seasons.
            var show = context.Resolve(source.TmdbId ?? string.Empty, source.ImdbId ?? string.Empty, [BaseItemKind.Series]) as Folder;
            var owned = show is null ? null : context.ResolveBySeriesPosition(show, BaseItemKind.Season, source.SeasonNumber) as Folder;
            // Restriction applies only when a user is given and the show or the season is hidden
            // from them; a hidden show makes the source restricted even when the season is absent.
            var restricted = user is not null && ((show is not null && !show.IsVisible(user)) || (owned is not null && !owned.IsVisible(user)));
            var availability = restricted ? EntryAvailability.Restricted : owned is null ? EntryAvailability.Missing : EntryAvailability.Available;
            // Episodes are loaded only on request, and not for a missing or restricted source.
            var episodes = withEpisodes && owned is not null && !restricted
                ? context.EpisodesForSeason(owned)
                : Array.Empty<BaseItem>();
            // LastEpisode is the highest end number among visible episodes, or 0 when there are
            // none; e.g. episodes 1, 2 and a double 3–4 give 4.
            var lastEpisode = episodes.Where(item => user is null || item.IsVisible(user)).Select(EpisodeEnd).DefaultIfEmpty(0).Max();
            return new ResolvedSeason(show, owned, episodes, availability, lastEpisode);
        })];
    }

    /// <summary>
    /// A multi-episode file reports its IndexNumberEnd; otherwise the start number is used, and 0
    /// when the episode is unnumbered.
    /// </summary>
    private static int EpisodeEnd(BaseItem episode) => (episode as Episode)?.IndexNumberEnd ?? episode.IndexNumber ?? 0;

    private IReadOnlyList<BaseItem> ExpandCollection(WatchOrderEntryRecord entry, User user, ResolutionContext context)
    {
        if (this.ResolveReference(entry, [BaseItemKind.BoxSet], context) is not Folder box)
        {
            return Array.Empty<BaseItem>();
        }

        // SelectionJson is read as a JSON array of TMDb ids; malformed JSON leaves nothing
        // excluded.
        var blacklisted = ReadBlacklist(entry.SelectionJson);
        // Only linked movies that the user may see and whose TMDb id is not excluded are kept.
        var children = (user is null ? box.GetLinkedChildren() : box.GetLinkedChildren(user))
            .Where(item => item.GetBaseItemKind() == BaseItemKind.Movie)
            .Where(item => user is null || item.IsVisible(user))
            .Where(item => !blacklisted.Contains(GetTmdb(item)));
        // The value alphabetical sorts by sort name; any other value sorts by premiere date, with
        // undated movies last, then by name.
        return entry.CollectionOrder == "alphabetical"
            ? [.. children.OrderBy(item => item.SortName, StringComparer.OrdinalIgnoreCase)]
            : [.. children.OrderBy(item => item.PremiereDate ?? DateTime.MaxValue).ThenBy(item => item.SortName, StringComparer.OrdinalIgnoreCase)];
    }

    private BaseItem? ResolveReference(WatchOrderEntryRecord entry, BaseItemKind[] expectedKinds, ResolutionContext context)
    {
        // A stored id wins when it still exists and its kind is expected; an empty expectedKinds
        // accepts any kind.
        if (entry.JellyfinItemId is { } id)
        {
            var item = this.libraryManager.GetItemById(id);
            if (item is not null && (expectedKinds.Length == 0 || expectedKinds.Contains(item.GetBaseItemKind())))
            {
                return item;
            }
        }

        var resolved = context.Resolve(entry.TmdbId, entry.ImdbId, expectedKinds);
        // A miss in a real context is final. Only ResolutionContext.Empty, whose Resolve always
        // returns null, falls through to the shared cache, so requests that needed no lookup touch
        // the cache only when a stored id fails.
        if (resolved is null && !ReferenceEquals(context, ResolutionContext.Empty))
        {
            return null;
        }
        return resolved ?? ResolutionContext.Create(this.libraryManager).Resolve(entry.TmdbId, entry.ImdbId, expectedKinds);
    }

    private BaseItem? ResolveBySeriesPosition(WatchOrderEntryRecord entry, BaseItemKind kind, ResolutionContext context)
    {
        // Without a season number there is no position to match.
        if (entry.SeasonNumber is null)
        {
            return null;
        }

        // Empty cannot query the library, so it is swapped for the shared cache.
        var resolutionContext = ReferenceEquals(context, ResolutionContext.Empty)
            ? ResolutionContext.Create(this.libraryManager)
            : context;
        if (resolutionContext.Resolve(entry.SeriesTmdbId, entry.SeriesImdbId, [BaseItemKind.Series]) is not Folder series)
        {
            return null;
        }

        // For episodes, a null episode number matches nothing, because the lifted comparisons in
        // the position match are false.
        return resolutionContext.ResolveBySeriesPosition(series, kind, entry.SeasonNumber.Value, entry.EpisodeNumber);
    }

    private ResolutionContext CreateResolutionContext(IReadOnlyList<WatchOrderEntryRecord> entries)
    {
        // A lookup is needed only when some entry has a provider id but either no stored item id
        // or a stored id that no longer resolves.
        var needsLookup = entries.Any(entry => HasProviderReference(entry)
            && (entry.JellyfinItemId is not { } storedId || this.libraryManager.GetItemById(storedId) is null));
        if (!needsLookup)
        {
            return ResolutionContext.Empty;
        }

        var context = ResolutionContext.Create(this.libraryManager);
        // Resolving here also writes new ids back, so later requests can use GetItemById directly.
        this.PersistResolvedJellyfinItemIds(entries, context);
        return context;
    }

    private void PersistResolvedJellyfinItemIds(IEnumerable<WatchOrderEntryRecord> entries, ResolutionContext context)
    {
        var resolved = new Dictionary<Guid, Guid>();
        foreach (var entry in entries)
        {
            // Season entries are skipped because they resolve per source through their selection,
            // not through one stored id.
            if (entry.Type == "season")
            {
                continue;
            }

            var expected = ExpectedKinds(entry.Type);
            // Folders and unknown types have no expected kind and nothing to store.
            if (expected.Length == 0)
            {
                continue;
            }

            var current = entry.JellyfinItemId is { } id ? this.libraryManager.GetItemById(id) : null;
            // A stored id that still resolves to an expected kind is kept.
            if (current is not null && expected.Contains(current.GetBaseItemKind()))
            {
                continue;
            }

            // Episodes are matched by series and position only, not by their own provider ids.
            var item = entry.Type == "episode"
                ? this.ResolveBySeriesPosition(entry, BaseItemKind.Episode, context)
                : context.Resolve(entry.TmdbId, entry.ImdbId, expected);
            if (item is not null)
            {
                resolved[entry.Id] = item.Id;
            }
        }

        // The store is called even when nothing resolved; synchronization is queued only when at
        // least one id was found.
        this.store.SaveResolvedJellyfinItemIds(resolved);
        if (resolved.Count > 0)
        {
            NativeWatchOrderSyncService.Current?.QueueSynchronization();
        }
    }

    /// <summary>
    /// Series-level ids count as well, since episodes resolve through them.
    /// </summary>
    private static bool HasProviderReference(WatchOrderEntryRecord entry)
        => !string.IsNullOrWhiteSpace(entry.TmdbId)
            || !string.IsNullOrWhiteSpace(entry.ImdbId)
            || !string.IsNullOrWhiteSpace(entry.SeriesTmdbId)
            || !string.IsNullOrWhiteSpace(entry.SeriesImdbId);

    private sealed record ResolvedSeason(Folder? Show, Folder? Season, IReadOnlyList<BaseItem> Episodes, EntryAvailability Availability, int LastEpisode);

    /// <summary>Caches read-only provider lookups for one expansion request.</summary>
    private sealed class ResolutionContext
    {
        /// <summary>
        /// The cached instance is static and shared by all requests. CacheLock guards replacing it,
        /// and the dictionaries are concurrent because one instance may serve several requests at
        /// once.
        /// </summary>
        private static readonly object CacheLock = new();
        private static ResolutionContext? _cached;

        /// <summary>
        /// Empty has no manager, so its Resolve returns null; callers compare against it by
        /// reference to decide when to use the shared cache instead.
        /// </summary>
        public static ResolutionContext Empty { get; } = new(null);

        private readonly ILibraryManager? _manager;
        private readonly ConcurrentDictionary<string, BaseItem[]> _matches = new();
        private readonly ConcurrentDictionary<(Guid SeriesId, BaseItemKind Kind), IReadOnlyList<BaseItem>> _seriesItems = new();

        private ResolutionContext(ILibraryManager? manager) => this._manager = manager;

        /// <summary>Invalidates the shared cache after a library item mutation.</summary>
        public static void Invalidate()
        {
            lock (CacheLock)
            {
                // Callers that already hold the old instance keep its caches; only later Create
                // calls get a fresh one.
                _cached = null;
            }
        }

        /// <summary>Returns the shared cache, creating a new one after an invalidation.</summary>
        public static ResolutionContext Create(ILibraryManager manager)
        {
            lock (CacheLock)
            {
                // The new instance keeps the manager passed by the first call after an
                // invalidation.
                return _cached ??= new ResolutionContext(manager);
            }
        }

        public BaseItem? Resolve(string tmdbId, string imdbId, BaseItemKind[] expectedKinds)
        {
            if (this._manager is null)
            {
                return null;
            }

            // TMDb is tried before IMDb, blank ids are skipped, and a call with no usable id
            // returns null.
            foreach (var (provider, value) in new[] { ("Tmdb", tmdbId), ("Imdb", imdbId) })
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                // The key joins provider, id and expected kinds, so one id looked up as a series
                // and as an episode is cached separately, e.g. Tmdb:<id>:Series versus
                // Tmdb:<id>:Episode.
                var key = provider + ":" + value + ":" + string.Join(",", expectedKinds);
                // Empty results are cached too, so a miss stays a miss until invalidation; results
                // are filtered again by kind.
                var item = this._matches.GetOrAdd(key, _ => this._manager.GetItemList(new InternalItemsQuery
                {
                    Recursive = true,
                    HasAnyProviderId = new Dictionary<string, string> { [provider] = value },
                    IncludeItemTypes = expectedKinds
                }).ToArray()).FirstOrDefault(item => expectedKinds.Contains(item.GetBaseItemKind()));
                if (item is not null)
                {
                    return item;
                }
            }

            return null;
        }

        public BaseItem? ResolveBySeriesPosition(Folder series, BaseItemKind kind, int seasonNumber, int? episodeNumber = null)
        {
            // All seasons or episodes of a series are loaded once per series and kind, without a
            // user filter. Seasons match on IndexNumber; episodes match on ParentIndexNumber plus
            // a start-to-end range covering the episode number.
            return this._seriesItems.GetOrAdd((series.Id, kind), _ => Descendants(series, null, kind)).FirstOrDefault(item =>
                kind == BaseItemKind.Season
                    ? item.IndexNumber == seasonNumber
                    : item.ParentIndexNumber == seasonNumber && item.IndexNumber <= episodeNumber && ((item as Episode)?.IndexNumberEnd ?? item.IndexNumber) >= episodeNumber);
        }

        /// <summary>Returns every episode below one local season without resolving surrounding seasons.</summary>
        public IReadOnlyList<BaseItem> EpisodesForSeason(Folder season)
            => this._seriesItems.GetOrAdd((season.Id, BaseItemKind.Episode), _ => Descendants(season, null, BaseItemKind.Episode));
    }

    private static IReadOnlyList<BaseItem> Descendants(Folder folder, User? user, BaseItemKind kind)
    {
        // Without a user, every recursive child of the kind is returned; with a user, the query is
        // narrowed to the kind and results are filtered again by visibility.
        if (user is null)
        {
            return [.. folder.GetRecursiveChildren().Where(item => item.GetBaseItemKind() == kind)];
        }
        var query = new InternalItemsQuery(user) { Recursive = true, IncludeItemTypes = [kind] };
        return [.. folder.GetRecursiveChildren(user, query, out _).Where(item => item.IsVisible(user))];
    }

    /// <summary>
    /// Root entries have no parent, and Id breaks SortIndex ties so that the order is stable.
    /// </summary>
    private static IEnumerable<WatchOrderEntryRecord> Root(IEnumerable<WatchOrderEntryRecord> entries)
        => entries.Where(entry => entry.ParentEntryId is null).OrderBy(entry => entry.SortIndex).ThenBy(entry => entry.Id);

    /// <summary>
    /// Folders and unknown types map to an empty array, which ResolveReference treats as accepting
    /// any kind and PersistResolvedJellyfinItemIds treats as nothing to resolve.
    /// </summary>
    private static BaseItemKind[] ExpectedKinds(string type) => type switch
    {
        "movie" => [BaseItemKind.Movie],
        "episode" => [BaseItemKind.Episode],
        "show" => [BaseItemKind.Series],
        "season" => [BaseItemKind.Season],
        "collection" => [BaseItemKind.BoxSet],
        _ => []
    };

    private static HashSet<string> ReadBlacklist(string json)
    {
        try
        {
            // JSON null yields an empty set, and ids compare case-sensitively.
            return JsonSerializer.Deserialize<string[]>(json)?.ToHashSet(StringComparer.Ordinal) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static string GetTmdb(BaseItem item) => item.ProviderIds?.GetValueOrDefault("Tmdb") ?? string.Empty;
}
