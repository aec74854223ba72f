/*
 * Virtual library folders that present watch orders without any disk-backed children, so content
 * comes only from each folder's GetItemsInternal. Visibility is layered: the base class first
 * checks set visibility through the shared store in WatchOrderNativeAccess, and subclasses add
 * entry-existence or missing-episode checks on top. A set folder lists its visible order folders,
 * while order and entry folders ask the current sync service for per-user items. Queries with no
 * user, or for a user who cannot see the folder, return an empty result.
 */
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.WatchOrders.Data;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Querying;

namespace Jellyfin.Plugin.WatchOrders.Native;

public sealed class WatchOrderSetFolder : WatchOrderVirtualFolder
{
    /// <summary>
    /// OfType drops any child that is not an order folder, and ordinal sorting compares code
    /// points, so "Zeta" sorts before "alpha".
    /// </summary>
    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        return new QueryResult<BaseItem>(
            query.User is null || !IsVisible(query.User)
                ? []
                : Children
                    .OfType<WatchOrderFolder>()
                    .Where(item => item.IsVisible(query.User))
                    .OrderBy(item => item.SortName, StringComparer.Ordinal)
                    .Cast<BaseItem>()
                    .ToArray());
    }
}

public sealed class WatchOrderFolder : WatchOrderVirtualFolder
{
    public Guid WatchOrderId { get; set; }

    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        return new QueryResult<BaseItem>(
            query.User is null || !IsVisible(query.User)
                ? []
                : NativeWatchOrderSyncService.Current.GetOrderItems(WatchOrderId, query.User).ToArray());
    }
}

public class WatchOrderEntryFolder : WatchOrderVirtualFolder
{
    public Guid EntryId { get; set; }

    public bool IsMissingPlaceholder { get; set; }

    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        return new QueryResult<BaseItem>(
            query.User is null || !IsVisible(query.User)
                ? []
                : NativeWatchOrderSyncService.Current.GetEntryItems(EntryId, query.User).ToArray());
    }

    /// <summary>
    /// The entry lookup runs first, so a deleted entry hides the folder without reaching the set or
    /// framework checks.
    /// </summary>
    public override bool IsVisible(User user, bool skipAllowedTagsCheck = false)
    {
        return WatchOrderNativeAccess.Store.GetEntry(EntryId) is not null && base.IsVisible(user, skipAllowedTagsCheck);
    }
}

internal static class WatchOrderNativeAccess
{
    /// <summary>
    /// Every visibility check reads this store, so it must be assigned before any folder is
    /// queried.
    /// </summary>
    public static WatchOrderStore Store { get; set; } = null!;
}

public sealed class WatchOrderMissingEpisodeFolder : WatchOrderVirtualFolder
{
    public Guid EntryId { get; set; }

    public int SourceIndex { get; set; }

    public int EpisodeNumber { get; set; }

    public string SelectionRevision { get; set; } = string.Empty;

    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        // A missing episode has nothing in the library, so this placeholder never has children.
        return new QueryResult<BaseItem>(Array.Empty<BaseItem>());
    }

    public override bool IsVisible(User user, bool skipAllowedTagsCheck = false)
    {
        // The base check runs first, so the sync service is consulted only when the set and
        // framework checks pass.
        return base.IsVisible(user, skipAllowedTagsCheck)
               && NativeWatchOrderSyncService.Current.IsMissingEpisodeVisible(this, user);
    }
}

public sealed class WatchOrderFlatFolder : WatchOrderVirtualFolder
{
    public Guid WatchOrderId { get; set; }
}

public sealed class WatchOrderStructuredFolder : WatchOrderVirtualFolder
{
    public Guid WatchOrderId { get; set; }
}

/// <summary>
/// Keeps entry-based items and the entry-existence rule from its parent.
/// </summary>
public sealed class WatchOrderEpisodeGroupFolder : WatchOrderEntryFolder
{
    public Guid SourceNodeId { get; set; }
}

public abstract class WatchOrderVirtualFolder : Folder
{
    public Guid WatchOrderSetId { get; set; }

    /// <summary>
    /// Clients see an ordinary Folder type.
    /// </summary>
    public override string GetClientTypeName()
    {
        return nameof(Folder);
    }

    /// <summary>
    /// Marks children as already ordered, so the order from GetItemsInternal is kept.
    /// </summary>
    public override bool IsPreSorted => true;

    public override bool SupportsUserDataFromChildren => false;

    public override bool IsVisible(User user, bool skipAllowedTagsCheck = false)
    {
        // A hidden set short-circuits before the framework's own visibility rules run.
        return WatchOrderNativeAccess.Store.IsSetVisible(WatchOrderSetId, user.Id)
               && base.IsVisible(user, skipAllowedTagsCheck);
    }

    protected override IEnumerable<BaseItem> GetNonCachedChildren(IDirectoryService directoryService)
    {
        // No children are discovered from disk.
        return [];
    }

    protected override Task ValidateChildrenInternal(
        IProgress<double> progress,
        bool recursive,
        bool refreshChildMetadata,
        bool allowRemoveRoot,
        MetadataRefreshOptions refreshOptions,
        IDirectoryService directoryService,
        CancellationToken cancellationToken)
    {
        // Library validation does nothing here, so scans neither add nor remove children.
        return Task.CompletedTask;
    }
}
