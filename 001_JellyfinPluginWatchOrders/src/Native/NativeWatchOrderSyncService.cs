/*
 * Projects watch-order sets, orders and entries from the store into a tree of virtual library
 * folders under the server root, and answers per-user browse queries against that tree.
 * SynchronizeAsync walks the store from the top down. It creates or updates one folder per set,
 * order and entry at paths under the plugin configuration directory, deletes folders whose records
 * are gone, and applies artwork to each. Browse methods read the store and the expansion service
 * at request time and check set visibility for the user. They also create show-season and
 * missing-episode folders lazily on first browse. Item ids are derived from path and type, so ids
 * recomputed later match the items that were created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Models;
using Jellyfin.Plugin.WatchOrders.Services;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.WatchOrders.Native;

/// <summary>
/// Each constructed instance publishes itself through Current, so the most recently constructed
/// instance is the one static callers see.
/// </summary>
public sealed class NativeWatchOrderSyncService
{
    /// <summary>
    /// Shared by every artwork download. Redirects are not followed, so a 3xx reply fails
    /// EnsureSuccessStatusCode and is logged. The 15-second timeout surfaces as
    /// TaskCanceledException, which ApplyImage also catches.
    /// </summary>
    private static readonly HttpClient ArtworkClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _libraryManager;
    private readonly WatchOrderStore _store;
    private readonly WatchOrderExpansionService _expansion;
    private readonly ILogger<NativeWatchOrderSyncService> _logger;
    /// <summary>
    /// Allows one full synchronization at a time, whether it comes from the queue loop or from a
    /// direct SynchronizeAsync call.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Guards _running and _pending together, so a request can never be dropped between the loop's
    /// last check and its exit.
    /// </summary>
    private readonly object _queueLock = new();
    /// <summary>
    /// Serializes the lazy creation of show-season and missing-episode folders, and the clearing of
    /// entry folder children during sync.
    /// </summary>
    private readonly object _browseFolderLock = new();
    /// <summary>
    /// True while a background loop from QueueSynchronization exists.
    /// </summary>
    private bool _running;
    /// <summary>
    /// True when a sync has been requested that no loop pass has started yet.
    /// </summary>
    private bool _pending;
    public static NativeWatchOrderSyncService? Current { get; private set; }

    public NativeWatchOrderSyncService(
        IApplicationPaths paths,
        ILibraryManager libraryManager,
        WatchOrderStore store,
        WatchOrderExpansionService expansion,
        ILogger<NativeWatchOrderSyncService> logger)
    {
        _paths = paths;
        _libraryManager = libraryManager;
        _store = store;
        _expansion = expansion;
        _logger = logger;
        // Static handoff so callers without an injected instance can reach the same store this
        // service writes from.
        WatchOrderNativeAccess.Store = store;
        Current = this;
    }

    /// <summary>
    /// Coalesces requests. If a loop is already running, the call only marks a pass as pending.
    /// Example: three calls arriving during one sync lead to exactly one extra pass, not three.
    /// </summary>
    public void QueueSynchronization()
    {
        lock (_queueLock)
        {
            _pending = true;
            if (_running)
            {
                return;
            }

            _running = true;
        }

        // Fire-and-forget loop. Before each pass it clears _pending under the lock, so a request
        // that arrives mid-pass triggers one more pass. It exits by clearing _running under the
        // same lock, so a later request starts a new loop.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                lock (_queueLock)
                {
                    if (!_pending)
                    {
                        _running = false;
                        break;
                    }

                    _pending = false;
                }

                try
                {
                    // Queued syncs cannot be cancelled. A failure is logged, and the loop still
                    // goes on to check for pending requests.
                    await SynchronizeAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Unable to synchronize Watch Orders");
                }
            }
        });
    }

    /// <summary>
    /// Rebuilds the whole projection under _syncLock. At each level, stale children are deleted
    /// before current records are created or updated. A parent is always saved before its children
    /// are created.
    /// </summary>
    public async Task SynchronizeAsync(CancellationToken cancellationToken)
    {
        await _syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Initialization runs on every sync, before any store reads.
            await _store.InitializeAsync(cancellationToken).ConfigureAwait(false);
            var root = await EnsureRoot(cancellationToken).ConfigureAwait(false);
            var sets = _store.GetSetsForProjection();
            // Removes set folders whose set is no longer projected. ToArray snapshots the children
            // so the deletions do not run against the collection being enumerated.
            foreach (var folder in root.Children.OfType<WatchOrderSetFolder>().Where(folder => !sets.Any(set => set.Id == folder.WatchOrderSetId)).ToArray())
            {
                Delete(folder);
            }

            foreach (var set in sets)
            {
                // Returns the existing item with the path-derived id, or a new unsaved item if
                // none exists yet.
                var setFolder = GetOrCreate<WatchOrderSetFolder>(SetPath(set.Id));
                setFolder.WatchOrderSetId = set.Id;
                SetMetadata(setFolder, root, set.Name, set.Description, set.SortIndex);
                var orders = _store.GetOrders(set.Id);
                foreach (var folder in setFolder.Children.OfType<WatchOrderFolder>().Where(folder => !orders.Any(order => order.Id == folder.WatchOrderId)).ToArray())
                {
                    Delete(folder);
                }

                // Saved before its orders so that, on first creation, Save can pass this folder as
                // the parent of the order folders.
                await Save(setFolder, cancellationToken).ConfigureAwait(false);
                foreach (var order in orders)
                {
                    var folder = GetOrCreate<WatchOrderFolder>(OrderPath(order.Id));
                    folder.WatchOrderSetId = set.Id;
                    folder.WatchOrderId = order.Id;
                    SetMetadata(folder, setFolder, order.Name, order.Description, order.SortIndex);
                    await Save(folder, cancellationToken).ConfigureAwait(false);
                    // Any flat or structured folder under an order is removed on every pass; entry
                    // folders sit directly under the order folder instead.
                    foreach (var child in folder.Children.Where(child => child is WatchOrderFlatFolder or WatchOrderStructuredFolder).ToArray())
                    {
                        Delete(child);
                    }

                    var entries = _store.GetEntries(order.Id);
                    // Drops entry folders whose entry id is no longer among the order's entries.
                    foreach (var folderChild in folder.Children.OfType<WatchOrderEntryFolder>().Where(child => !entries.Any(entry => entry.Id == child.EntryId)).ToArray())
                    {
                        Delete(folderChild);
                    }

                    foreach (var entry in entries)
                    {
                        var entryFolder = GetOrCreate<WatchOrderEntryFolder>(EntryPath(order.Id, entry.Id));
                        entryFolder.WatchOrderSetId = set.Id;
                        entryFolder.EntryId = entry.Id;
                        var leaf = WatchOrderEntryTypes.IsLeaf(entry.Type);
                        var name = EntryName(entry);
                        // Leaf entries get the suffix and a fixed overview. Other entries reuse
                        // their name as the overview.
                        SetMetadata(entryFolder, folder, leaf ? name + " (not in library)" : name, leaf ? "This item is not available in your library." : name, entry.SortIndex);
                        // The image is applied before Save, so the saved record already carries
                        // it.
                        await ApplyImage(entryFolder, _expansion.GetArtworkItem(entry.Id)).ConfigureAwait(false);
                        await Save(entryFolder, cancellationToken).ConfigureAwait(false);
                        lock (_browseFolderLock)
                        {
                            // Placeholders are dropped when the entry is no longer a season or its
                            // selection revision changed. Placeholders from an older selection
                            // therefore vanish, and MissingEpisode recreates current ones on the
                            // next browse.
                            foreach (var missing in entryFolder.Children.OfType<WatchOrderMissingEpisodeFolder>().Where(child => entry.Type != "season" || child.SelectionRevision != SelectionRevision(entry)).ToArray())
                            {
                                Delete(missing);
                            }

                            // Resets the cached child list so the next read reloads it, including
                            // any placeholders removed above.
                            entryFolder.Children = null;
                        }
                    }

                    // Order artwork is applied after the entries are processed. ArtworkSource may
                    // name an item by GUID or an https URL; see ApplyImage.
                    await ApplyImage(folder, _expansion.GetArtworkItemForOrder(order.Id), order.ArtworkSource).ConfigureAwait(false);
                    await Save(folder, cancellationToken).ConfigureAwait(false);
                    folder.Children = null;
                }

                // Picks the set's fallback artwork item from the first order that yields one. An
                // order with an https ArtworkSource contributes its own folder, which already
                // holds the downloaded image, so it always ends the search. Example: order A has
                // no URL and no artwork item, order B has an https URL, so B's folder is used.
                var artworkItem = orders
                    .Select(order => !order.ArtworkSource.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        ? _expansion.GetArtworkItemForOrder(order.Id)
                        : GetOrCreate<WatchOrderFolder>(OrderPath(order.Id)))
                    .FirstOrDefault(item => item is not null);
                // The set's own ArtworkSource, if it is a GUID or a valid https URL, takes
                // precedence over the chosen item.
                await ApplyImage(setFolder, artworkItem, set.ArtworkSource).ConfigureAwait(false);
                await Save(setFolder, cancellationToken).ConfigureAwait(false);
                setFolder.Children = null;
            }

            root.Children = null;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Returns nothing when the order is gone or its set is hidden from the user. Otherwise returns
    /// the order's top-level entries (no parent entry).
    /// </summary>
    public IReadOnlyList<BaseItem> GetOrderItems(Guid orderId, Jellyfin.Database.Implementations.Entities.User user)
    {
        var order = _store.GetOrder(orderId);
        if (order is null || !_store.IsSetVisible(order.SetId, user.Id))
        {
            return Array.Empty<BaseItem>();
        }

        return ProjectEntries(orderId, null, user).Select(child => child.Item).ToArray();
    }

    /// <summary>
    /// Dispatches on entry type. Leaf entries have no children. Seasons return episode slots. Shows
    /// return wrapped season folders. Folder entries return their nested entries. Any other type
    /// returns its matched media directly.
    /// </summary>
    public IReadOnlyList<BaseItem> GetEntryItems(Guid entryId, Jellyfin.Database.Implementations.Entities.User user)
    {
        var entry = _store.GetEntry(entryId);
        var order = entry is null ? null : _store.GetOrder(entry.OrderId);
        if (entry is null || order is null || !_store.IsSetVisible(order.SetId, user.Id) || WatchOrderEntryTypes.IsLeaf(entry.Type))
        {
            return Array.Empty<BaseItem>();
        }

        if (entry.Type == "season")
        {
            var showMissing = _store.ShowMissingItems(user.Id);
            // Example: slots E1 (present), E2 (absent), E3 (present). With missing items hidden
            // this yields E1 and E3. With them shown it yields E1, a placeholder for E2, and E3.
            return _expansion.GetSeasonItems(entry, user)
                .Where(slot => slot.Item is not null || showMissing)
                .Select<SeasonBrowseItem, BaseItem>(slot => slot.Item ?? MissingEpisode(entry, order.SetId, slot))
                .ToArray();
        }

        if (entry.Type == "show")
        {
            // Only folder results, meaning the show's seasons, are kept, each wrapped in a
            // per-entry season folder.
            return _expansion.GetEntryMedia(entry.Id, user).OfType<Folder>()
                .Select<Folder, BaseItem>(season => ShowSeasonFolder(entry, order.SetId, season))
                .ToArray();
        }

        if (entry.Type != "folder")
        {
            return _expansion.GetEntryMedia(entry.Id, user);
        }

        return ProjectEntries(order.Id, entry.Id, user).Select(child => child.Item).ToArray();
    }

    public IReadOnlyList<BaseItem> GetShowSeasonItems(Guid entryId, Guid seasonId, Jellyfin.Database.Implementations.Entities.User user)
    {
        // FindShowSeason repeats the visibility check, so a season id that is not among the
        // entry's current media yields an empty list.
        var season = FindShowSeason(entryId, seasonId, user);
        return season is null ? Array.Empty<BaseItem>() : _expansion.GetSeasonEpisodes(season, user);
    }

    public bool IsShowSeasonVisible(Guid entryId, Guid seasonId, Jellyfin.Database.Implementations.Entities.User user)
    {
        return FindShowSeason(entryId, seasonId, user) is not null;
    }

    /// <summary>
    /// Null unless the entry is a show, its order exists, the set is visible to the user, and the
    /// season is among the entry's media for that user.
    /// </summary>
    private Folder? FindShowSeason(Guid entryId, Guid seasonId, Jellyfin.Database.Implementations.Entities.User user)
    {
        var entry = _store.GetEntry(entryId);
        var order = entry is null ? null : _store.GetOrder(entry.OrderId);
        if (entry?.Type != "show" || order is null || !_store.IsSetVisible(order.SetId, user.Id))
        {
            return null;
        }

        return _expansion.GetEntryMedia(entryId, user).OfType<Folder>().FirstOrDefault(season => season.Id == seasonId);
    }

    /// <summary>
    /// Season folder path is the entry path plus seasons and the season id. On repeat browses it
    /// returns the stored folder without a write when nothing has changed.
    /// </summary>
    private WatchOrderShowSeasonFolder ShowSeasonFolder(WatchOrderEntryRecord entry, Guid setId, Folder season)
    {
        var path = Path.Combine(EntryPath(entry.OrderId, entry.Id), "seasons", season.Id.ToString("N"));
        lock (_browseFolderLock)
        {
            var folder = GetOrCreate<WatchOrderShowSeasonFolder>(path);
            // Uses the season's own artwork when it has a primary or backdrop image; otherwise
            // falls back to the entry's artwork item.
            var source = season.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Primary, 0) is not null || season.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Backdrop, 0) is not null
                ? season
                : _expansion.GetArtworkItem(entry.Id);
            var image = source?.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Primary, 0) ?? source?.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Backdrop, 0);
            var current = folder.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Primary, 0);
            // Pads the season index to eight digits so seasons sort numerically. Example: index 2
            // gives "00000002 Season 2". A season with no index gets int.MaxValue and sorts after
            // all numbered seasons.
            var name = $"{season.IndexNumber ?? int.MaxValue:D8} {season.Name}";

            // Counts as unchanged only if the folder was saved before, its metadata matches, and
            // its primary image path and timestamp match the chosen image or the bundled icon.
            var unchanged = folder.DateLastSaved != default
                && folder.Name == season.Name
                && folder.Overview == season.Overview
                && folder.ForcedSortName == name;
            if (unchanged && current?.Path == (image?.Path ?? IconPath())
                && current?.DateModified == (image?.DateModified ?? File.GetLastWriteTimeUtc(IconPath())))
            {
                return folder;
            }

            folder.EntryId = entry.Id;
            folder.SeasonId = season.Id;
            folder.WatchOrderSetId = setId;
            folder.ParentId = EntryId(entry.OrderId, entry.Id);
            folder.Name = season.Name;
            folder.ForcedSortName = name;
            folder.Overview = season.Overview;
            folder.DateModified = DateTime.UtcNow;
            // Blocking waits are used because the method is synchronous and the work sits inside a
            // lock, where await is not allowed.
            ApplyImage(folder, source).GetAwaiter().GetResult();
            Save(folder, CancellationToken.None).GetAwaiter().GetResult();
            // Clears the entry folder's cached children so the new or updated season folder shows
            // up.
            if (_libraryManager.GetItemById(folder.ParentId) is Folder parent)
            {
                parent.Children = null;
            }

            return folder;
        }
    }

    /// <summary>
    /// True only when the user shows missing items, the entry is still a season with the same
    /// selection revision, and a slot with this source index and episode number still has no
    /// library item.
    /// </summary>
    public bool IsMissingEpisodeVisible(WatchOrderMissingEpisodeFolder folder, Jellyfin.Database.Implementations.Entities.User user)
    {
        var entry = _store.GetEntry(folder.EntryId);
        return _store.ShowMissingItems(user.Id)
            && entry?.Type == "season"
            && SelectionRevision(entry) == folder.SelectionRevision
            && _expansion.GetSeasonItems(entry, user).Any(slot => slot.SourceIndex == folder.SourceIndex
                && slot.EpisodeNumber == folder.EpisodeNumber
                && slot.Item is null);
    }

    /// <summary>
    /// Uppercase hex SHA-256 of SelectionJson. Any change to the selection produces a new revision,
    /// and with it new placeholder paths and ids.
    /// </summary>
    private static string SelectionRevision(WatchOrderEntryRecord entry)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(entry.SelectionJson)));
    }

    /// <summary>
    /// Placeholder path ends in the revision plus "sourceIndex-episodeNumber". Example: source 0,
    /// episode 5 gives ".../missing/&lt;revision&gt;/0-5".
    /// </summary>
    private BaseItem MissingEpisode(WatchOrderEntryRecord entry, Guid setId, SeasonBrowseItem slot)
    {
        var revision = SelectionRevision(entry);
        var path = Path.Combine(EntryPath(entry.OrderId, entry.Id), "missing", revision, $"{slot.SourceIndex}-{slot.EpisodeNumber}");
        lock (_browseFolderLock)
        {
            // An existing placeholder is returned untouched, so repeat browses do not rewrite or
            // re-image it.
            if (_libraryManager.GetItemById(ItemId<WatchOrderMissingEpisodeFolder>(path)) is WatchOrderMissingEpisodeFolder current)
            {
                return current;
            }

            var folder = GetOrCreate<WatchOrderMissingEpisodeFolder>(path);
            folder.EntryId = entry.Id;
            folder.WatchOrderSetId = setId;
            folder.SourceIndex = slot.SourceIndex;
            folder.EpisodeNumber = slot.EpisodeNumber;
            folder.SelectionRevision = revision;
            folder.ParentId = EntryId(entry.OrderId, entry.Id);
            folder.Name = slot.Name + " (not in library)";
            folder.Overview = "This episode is not available in your library.";
            var parent = _libraryManager.GetItemById(folder.ParentId);
            // Copies the entry folder's artwork. If the parent cannot be found, ApplyImage falls
            // back to the bundled icon.
            ApplyImage(folder, parent).GetAwaiter().GetResult();
            Save(folder, CancellationToken.None).GetAwaiter().GetResult();
            if (parent is Folder folderParent)
            {
                folderParent.Children = null;
            }

            return folder;
        }
    }

    /// <summary>
    /// An entry with an actual library item is returned as that item. Otherwise its entry folder is
    /// shown unless access is restricted, or the entry is missing and the user hides missing items.
    /// Entries whose folder has not been created by a sync yet are skipped.
    /// </summary>
    private IReadOnlyList<WatchOrderProgressChild> ProjectEntries(Guid orderId, Guid? parentId, Jellyfin.Database.Implementations.Entities.User user)
    {
        var showMissing = _store.ShowMissingItems(user.Id);
        var children = new List<WatchOrderProgressChild>();
        foreach (var (entry, actual, availability) in _expansion.GetEntriesForBrowsing(orderId, parentId, user))
        {
            if (actual is not null)
            {
                children.Add(new WatchOrderProgressChild(actual, entry.Id, true));
            }
            else if (availability != EntryAvailability.Restricted && (showMissing || availability != EntryAvailability.Missing))
            {
                if (_libraryManager.GetItemById(EntryId(orderId, entry.Id)) is WatchOrderEntryFolder folder)
                {
                    // The suffix is set on the returned item only and is not saved here.
                    folder.Name = EntryName(entry) + (availability == EntryAvailability.Missing ? " (not in library)" : "");
                    children.Add(new WatchOrderProgressChild(folder, entry.Id, true));
                }
            }
        }

        return children;
    }

    /// <summary>
    /// Resolves the parent to an order: entry and season folders through their entry id, order
    /// folders directly. Any other item type, a hidden set, or a season folder no longer among the
    /// entry's seasons gives null.
    /// </summary>
    public WatchOrderProgressContext? GetProgressContext(Guid parentId, Jellyfin.Database.Implementations.Entities.User user)
    {
        var current = _libraryManager.GetItemById(parentId);
        Guid? progressEntryId = current switch
        {
            WatchOrderEntryFolder entryFolder => entryFolder.EntryId,
            WatchOrderShowSeasonFolder seasonFolder => seasonFolder.EntryId,
            _ => null
        };
        var entry = progressEntryId.HasValue ? _store.GetEntry(progressEntryId.Value) : null;
        var order = current is WatchOrderFolder folder ? _store.GetOrder(folder.WatchOrderId) : entry is null ? null : _store.GetOrder(entry.OrderId);
        if (order is null || !_store.IsSetVisible(order.SetId, user.Id))
        {
            return null;
        }

        if (current is WatchOrderShowSeasonFolder season && FindShowSeason(season.EntryId, season.SeasonId, user) is null)
        {
            return null;
        }

        return new WatchOrderProgressContext(parentId, order.Id, progressEntryId, current.Name);
    }

    /// <summary>
    /// No entry id means the order's top-level entries, and a folder entry means its nested
    /// entries. Anything else lists the entry's items, or the show season's episodes when the
    /// parent is a season folder.
    /// </summary>
    public IReadOnlyList<WatchOrderProgressChild> GetProgressChildren(WatchOrderProgressContext context, Jellyfin.Database.Implementations.Entities.User user)
    {
        if (context.EntryId is null)
        {
            return ProjectEntries(context.OrderId, null, user);
        }

        var entry = _store.GetEntry(context.EntryId.Value);
        if (entry?.Type == "folder")
        {
            return ProjectEntries(context.OrderId, entry.Id, user);
        }

        var season = _libraryManager.GetItemById(context.ParentId) as WatchOrderShowSeasonFolder;
        var items = season is null
            ? GetEntryItems(context.EntryId.Value, user)
            : GetShowSeasonItems(season.EntryId, season.SeasonId, user);
        return items.Select(item => new WatchOrderProgressChild(item, context.EntryId.Value, false)).ToArray();
    }

    public static string ProgressEntryKey(Guid entryId)
    {
        // The "N" format gives 32 hex digits without hyphens.
        return "entry/" + entryId.ToString("N");
    }

    public bool IsShowSeasonFolder(Guid id)
    {
        return _libraryManager.GetItemById(id) is WatchOrderShowSeasonFolder;
    }

    /// <summary>
    /// Collects ids for the root and for every set, order and entry visible to the user, computed
    /// from paths. It adds show-season folders only if they already exist and their season is still
    /// among the entry's media for this user.
    /// </summary>
    public IReadOnlyList<Guid> GetFolderIds(Jellyfin.Database.Implementations.Entities.User user)
    {
        var root = FindRoot();
        if (root is null)
        {
            return Array.Empty<Guid>();
        }

        var ids = new List<Guid> { root.Id };
        foreach (var set in _store.GetSets(user.Id, false, false))
        {
            ids.Add(ItemId<WatchOrderSetFolder>(SetPath(set.Id)));
            foreach (var order in _store.GetOrders(set.Id))
            {
                ids.Add(ItemId<WatchOrderFolder>(OrderPath(order.Id)));
                foreach (var entry in _store.GetEntries(order.Id))
                {
                    var entryFolderId = EntryId(order.Id, entry.Id);
                    ids.Add(entryFolderId);

                    if (entry.Type != "show" || _libraryManager.GetItemById(entryFolderId) is not Folder entryFolder)
                    {
                        continue;
                    }

                    var seasonFolders = entryFolder.Children.OfType<WatchOrderShowSeasonFolder>().ToArray();
                    if (seasonFolders.Length == 0)
                    {
                        continue;
                    }

                    var selectedSeasonIds = _expansion.GetEntryMedia(entry.Id, user)
                        .Select(season => season.Id)
                        .ToHashSet();
                    ids.AddRange(seasonFolders.Where(season => selectedSeasonIds.Contains(season.SeasonId)).Select(season => season.Id));
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Dispatches on the parent item's type. A set folder yields children only when visible to the
    /// user, and unknown parents yield an empty list.
    /// </summary>
    public IReadOnlyList<Guid> GetOrderedChildIds(Jellyfin.Database.Implementations.Entities.User user, Guid parentId)
    {
        var parent = _libraryManager.GetItemById(parentId);
        return parent switch
        {
            WatchOrdersRootFolder => _store.GetSets(user.Id, false, false)
                .Select(set => ItemId<WatchOrderSetFolder>(SetPath(set.Id))).ToArray(),
            WatchOrderSetFolder set when set.IsVisible(user, false) => _store.GetOrders(set.WatchOrderSetId)
                .Select(order => ItemId<WatchOrderFolder>(OrderPath(order.Id))).ToArray(),
            WatchOrderFolder order => GetOrderItems(order.WatchOrderId, user).Select(item => item.Id).ToArray(),
            WatchOrderEntryFolder entry => GetEntryItems(entry.EntryId, user).Select(item => item.Id).ToArray(),
            WatchOrderShowSeasonFolder season => GetShowSeasonItems(season.EntryId, season.SeasonId, user).Select(item => item.Id).ToArray(),
            _ => Array.Empty<Guid>()
        };
    }

    /// <summary>
    /// Creates or updates the root, parents it under the server root, gives it the bundled icon,
    /// saves it, and attaches it as a virtual child once.
    /// </summary>
    private async Task<WatchOrdersRootFolder> EnsureRoot(CancellationToken cancellationToken)
    {
        var root = GetOrCreate<WatchOrdersRootFolder>(RootPath());
        root.Name = "Watch Orders";
        root.SortName = "Watch Orders";
        root.ParentId = _libraryManager.RootFolder.Id;
        // With no source and no artwork source, ApplyImage always assigns the bundled icon.
        await ApplyImage(root, null, "").ConfigureAwait(false);
        await Save(root, cancellationToken).ConfigureAwait(false);
        if (!_libraryManager.RootFolder.VirtualChildren.Any(child => child.Id == root.Id))
        {
            _libraryManager.RootFolder.AddVirtualChild(root);
        }

        return root;
    }

    /// <summary>
    /// Also creates the backing directory. A new item has a default DateLastSaved, which is what
    /// makes Save create it on first use. The attribute keeps the parameterless constructor
    /// available when trimming.
    /// </summary>
    private T GetOrCreate<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor)] T>(string path)
        where T : BaseItem, new()
    {
        Directory.CreateDirectory(path);
        var id = ItemId<T>(path);
        return _libraryManager.GetItemById(id) as T ?? new T
        {
            Id = id,
            Path = path,
            DateCreated = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Pads the position to eight digits so text sorting matches numeric order. Example: position 7
    /// gives "00000007 Arc", which sorts before position 12's "00000012 ...".
    /// </summary>
    private static void SetMetadata(BaseItem item, Folder parent, string name, string description, int position)
    {
        item.ParentId = parent.Id;
        item.Name = name;
        item.ForcedSortName = $"{position:D8} {name}";
        item.Overview = description;
        item.DateModified = DateTime.UtcNow;
    }

    /// <summary>
    /// Only on the first save is the item created under its parent. Every call writes it to the
    /// repository and registers it.
    /// </summary>
    private async Task Save(BaseItem item, CancellationToken cancellationToken)
    {
        if (item.DateLastSaved == default)
        {
            _libraryManager.CreateItems(new[] { item }, item.GetParent(), cancellationToken);
        }

        await item.UpdateToRepositoryAsync(ItemUpdateType.MetadataDownload, cancellationToken).ConfigureAwait(false);
        _libraryManager.RegisterItem(item);
    }

    /// <summary>
    /// A GUID artworkSource replaces the source item when that item exists. A valid https URL is
    /// downloaded once and reused from a cached file. Download failures are logged, and the source
    /// image or the bundled icon is used instead.
    /// </summary>
    private async Task ApplyImage(BaseItem target, BaseItem? source, string artworkSource = "")
    {
        if (Guid.TryParse(artworkSource, out var imageId))
        {
            source = _libraryManager.GetItemById(imageId) ?? source;
        }

        var image = source?.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Primary, 0)
            ?? source?.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Backdrop, 0);
        string? downloaded = null;
        try
        {
            if (ArtworkSource.IsValid(artworkSource) && artworkSource.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // The file name is the hex SHA-256 of the URL, so the same URL reuses the same
                // file across syncs.
                downloaded = Path.Combine(RootPath(), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(artworkSource))) + ".jpg");
                if (!File.Exists(downloaded))
                {
                    using var response = await ArtworkClient.GetAsync(artworkSource, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    // A response that is not an image is turned into an HttpRequestException,
                    // which the handler below logs.
                    if (response.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.Ordinal) != true)
                    {
                        throw new HttpRequestException("Artwork URL did not return an image.");
                    }

                    // Bodies larger than 8 * 1024 * 1024 = 8,388,608 bytes make this call throw
                    // HttpRequestException, which is caught below.
                    await response.Content.LoadIntoBufferAsync(8 * 1024 * 1024).ConfigureAwait(false);
                    var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    await File.WriteAllBytesAsync(downloaded, bytes).ConfigureAwait(false);
                }

                image = new MediaBrowser.Controller.Entities.ItemImageInfo
                {
                    Type = MediaBrowser.Model.Entities.ImageType.Primary,
                    Path = downloaded,
                    DateModified = File.GetLastWriteTimeUtc(downloaded)
                };
            }
        }
        catch (HttpRequestException exception)
        {
            _logger.LogWarning(exception, "Unable to load artwork for {Name}", target.Name);
        }
        catch (TaskCanceledException exception)
        {
            _logger.LogWarning(exception, "Artwork download timed out for {Name}", target.Name);
        }

        // The old primary image is removed first so index 0 holds only the new one.
        var current = target.GetImageInfo(MediaBrowser.Model.Entities.ImageType.Primary, 0);
        if (current is not null)
        {
            target.RemoveImage(current);
        }

        // The icon fallback uses fixed 960x540 dimensions. Otherwise the source image's path,
        // timestamp, size and blur hash are copied.
        target.SetImage(image is null
            ? new MediaBrowser.Controller.Entities.ItemImageInfo
            {
                Type = MediaBrowser.Model.Entities.ImageType.Primary,
                Path = IconPath(),
                DateModified = File.GetLastWriteTimeUtc(IconPath()),
                Width = 960,
                Height = 540
            }
            : new MediaBrowser.Controller.Entities.ItemImageInfo
            {
                Type = MediaBrowser.Model.Entities.ImageType.Primary,
                Path = image.Path,
                DateModified = image.DateModified,
                Width = image.Width,
                Height = image.Height,
                BlurHash = image.BlurHash
            }, 0);
    }

    /// <summary>
    /// Extracts the embedded icon into the root directory on first use. Later calls reuse the file
    /// as long as it exists.
    /// </summary>
    private string IconPath()
    {
        var path = Path.Combine(RootPath(), "watch-orders.png");
        if (!File.Exists(path))
        {
            using var stream = typeof(NativeWatchOrderSyncService).Assembly.GetManifestResourceStream("Jellyfin.Plugin.WatchOrders.watch-orders.png")!;
            using var output = File.Create(path);
            stream.CopyTo(output);
        }

        return path;
    }

    /// <summary>
    /// Without a display name, uses the type plus the first non-empty id among series TMDb, TMDb,
    /// IMDb and series IMDb. Example: type "movie", empty series TMDb id, TMDb id "123" gives
    /// "movie 123".
    /// </summary>
    private static string EntryName(WatchOrderEntryRecord entry)
    {
        return string.IsNullOrWhiteSpace(entry.DisplayName)
            ? entry.Type + " " + (entry.SeriesTmdbId.Length > 0 ? entry.SeriesTmdbId : entry.TmdbId.Length > 0 ? entry.TmdbId : entry.ImdbId.Length > 0 ? entry.ImdbId : entry.SeriesImdbId)
            : entry.DisplayName;
    }

    /// <summary>
    /// Deletes the root item. Directories and cached files on disk are left in place.
    /// </summary>
    public void RemoveNativeLibrary()
    {
        var root = FindRoot();
        if (root is not null)
        {
            Delete(root);
        }
    }

    private WatchOrdersRootFolder? FindRoot() => _libraryManager.GetItemById(ItemId<WatchOrdersRootFolder>(RootPath())) as WatchOrdersRootFolder;
    /// <summary>
    /// All ids come from path and type, so recomputing them matches the ids GetOrCreate assigned.
    /// </summary>
    private Guid ItemId<T>(string path) => _libraryManager.GetNewItemId(path, typeof(T));
    private Guid EntryId(Guid orderId, Guid entryId) => ItemId<WatchOrderEntryFolder>(EntryPath(orderId, entryId));
    private string RootPath() => Path.Combine(_paths.PluginConfigurationsPath, "Jellyfin.Plugin.WatchOrders", "native-library");
    private string SetPath(Guid id) => Path.Combine(RootPath(), "sets", id.ToString("N"));
    private string OrderPath(Guid id) => Path.Combine(RootPath(), "orders", id.ToString("N"));
    private string EntryPath(Guid orderId, Guid entryId) => Path.Combine(OrderPath(orderId), "entries", entryId.ToString("N"));

    /// <summary>
    /// DeleteFileLocation is false, so the backing directories made by GetOrCreate stay on disk.
    /// </summary>
    private void Delete(BaseItem item) => _libraryManager.DeleteItem(item, new DeleteOptions { DeleteFileLocation = false, DeleteFromExternalProvider = false });
}
