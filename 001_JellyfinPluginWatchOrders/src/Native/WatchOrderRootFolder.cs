/*
 * Presents watch orders as a read-only folder tree: the root lists set folders, set folders list
 * order folders, and order, entry and show-season folders get their contents from the sync service
 * for the querying user. Every level returns nothing without a user. Visibility is layered: the
 * store's set check comes first and each subclass adds its own test. Scans never discover or
 * validate children here, so the tree holds only children already attached, in the order the
 * folders themselves produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Querying;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.WatchOrders.Native;

public sealed class WatchOrdersRootFolder : BasePluginFolder
{
    public WatchOrdersRootFolder()
    {
        Name = "Watch Orders";
    }

    public override string GetClientTypeName()
    {
        return nameof(BasePluginFolder);
    }

    /// <summary>
    /// Marks the ordinal SortName order built in GetItemsInternal as final for this folder's
    /// listing.
    /// </summary>
    public override bool IsPreSorted => true;

    public override bool SupportsUserDataFromChildren => false;

    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        // Visibility is decided per user, so a query without one gets an empty result rather than
        // every set.
        if (query.User is null)
        {
            return new QueryResult<BaseItem>(Array.Empty<BaseItem>());
        }

        // Only set folders are listed, each filtered by its own visibility, then sorted ordinally,
        // so "B" comes before "a" and all uppercase names precede lowercase ones.
        var visible = Children
            .OfType<WatchOrderSetFolder>()
            .Where(item => item.IsVisible(query.User, false))
            .OrderBy(item => item.SortName, StringComparer.Ordinal)
            .Cast<BaseItem>()
            .ToArray();

        return new QueryResult<BaseItem>(visible);
    }

    /// <summary>
    /// Scans find no children here, and the no-op validation below leaves existing children
    /// untouched on refresh.
    /// </summary>
    protected override IEnumerable<BaseItem> GetNonCachedChildren(IDirectoryService directoryService)
    {
        return Array.Empty<BaseItem>();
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
        return Task.CompletedTask;
    }
}

/// <summary>
/// Base for every non-root watch-order folder; WatchOrderSetId ties each one to the set whose
/// per-user visibility gates it.
/// </summary>
public abstract class WatchOrderVirtualFolder : Folder
{
    public Guid WatchOrderSetId { get; set; }

    public override string GetClientTypeName()
    {
        return nameof(Folder);
    }

    public override bool IsPreSorted => true;

    public override bool SupportsUserDataFromChildren => false;

    /// <summary>
    /// The store check runs first and short-circuits, so a set hidden from the user hides the
    /// folder whatever the base rules say; subclasses that call base keep this gate.
    /// </summary>
    public override bool IsVisible(Jellyfin.Database.Implementations.Entities.User user, bool skipAllowedTagsCheck = false)
    {
        return WatchOrderNativeAccess.Store.IsSetVisible(WatchOrderSetId, user.Id)
            && base.IsVisible(user, skipAllowedTagsCheck);
    }

    protected override IEnumerable<BaseItem> GetNonCachedChildren(IDirectoryService directoryService)
    {
        return Array.Empty<BaseItem>();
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
        return Task.CompletedTask;
    }
}

public sealed class WatchOrderSetFolder : WatchOrderVirtualFolder
{
    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        // Checks its own visibility before listing, so a hidden set yields nothing even if its
        // order folders would pass.
        if (query.User is null || !IsVisible(query.User, false))
        {
            return new QueryResult<BaseItem>(Array.Empty<BaseItem>());
        }

        var visible = Children
            .OfType<WatchOrderFolder>()
            .Where(item => item.IsVisible(query.User, false))
            .OrderBy(item => item.SortName, StringComparer.Ordinal)
            .Cast<BaseItem>()
            .ToArray();

        return new QueryResult<BaseItem>(visible);
    }
}

public sealed class WatchOrderFolder : WatchOrderVirtualFolder
{
    public Guid WatchOrderId { get; set; }

    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        if (query.User is null || !IsVisible(query.User, false))
        {
            return new QueryResult<BaseItem>(Array.Empty<BaseItem>());
        }

        // Contents are built by the sync service from WatchOrderId for this user and returned in
        // the order it gives.
        return new QueryResult<BaseItem>(
            NativeWatchOrderSyncService.Current.GetOrderItems(WatchOrderId, query.User).ToArray());
    }
}

public class WatchOrderEntryFolder : WatchOrderVirtualFolder
{
    public Guid EntryId { get; set; }

    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        if (query.User is null || !IsVisible(query.User, false))
        {
            return new QueryResult<BaseItem>(Array.Empty<BaseItem>());
        }

        return new QueryResult<BaseItem>(
            NativeWatchOrderSyncService.Current.GetEntryItems(EntryId, query.User).ToArray());
    }

    public override bool IsVisible(Jellyfin.Database.Implementations.Entities.User user, bool skipAllowedTagsCheck = false)
    {
        // The entry must still exist in the store before the set check in base runs, so a deleted
        // entry hides its folder.
        return WatchOrderNativeAccess.Store.GetEntry(EntryId) is not null
            && base.IsVisible(user, skipAllowedTagsCheck);
    }
}

public sealed class WatchOrderShowSeasonFolder : WatchOrderVirtualFolder
{
    public Guid EntryId { get; set; }

    public Guid SeasonId { get; set; }

    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        if (query.User is null || !IsVisible(query.User, false))
        {
            return new QueryResult<BaseItem>(Array.Empty<BaseItem>());
        }

        return new QueryResult<BaseItem>(
            NativeWatchOrderSyncService.Current.GetShowSeasonItems(EntryId, SeasonId, query.User).ToArray());
    }

    public override bool IsVisible(Jellyfin.Database.Implementations.Entities.User user, bool skipAllowedTagsCheck = false)
    {
        // Base runs first here, so the set gate applies before the sync service decides on this
        // season for the entry.
        return base.IsVisible(user, skipAllowedTagsCheck)
            && NativeWatchOrderSyncService.Current.IsShowSeasonVisible(EntryId, SeasonId, user);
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
/// Keeps the entry folder's listing and entry-existence check unchanged, adding only SourceNodeId.
/// </summary>
public sealed class WatchOrderEpisodeGroupFolder : WatchOrderEntryFolder
{
    public Guid SourceNodeId { get; set; }
}
