/*
 * Placeholder folder for a missing episode: it never lists children, and whether a user sees it is
 * decided by the sync service from the folder's own fields.
 */
using System;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Querying;

namespace Jellyfin.Plugin.WatchOrders.Native;

public sealed class WatchOrderMissingEpisodeFolder : WatchOrderVirtualFolder
{
    public Guid EntryId { get; set; }

    public int SourceIndex { get; set; }

    public int EpisodeNumber { get; set; }

    public string SelectionRevision { get; set; } = string.Empty;

    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        return new QueryResult<BaseItem>(Array.Empty<BaseItem>());
    }

    public override bool IsVisible(Jellyfin.Database.Implementations.Entities.User user, bool skipAllowedTagsCheck = false)
    {
        // Passes the whole folder so the service can weigh EntryId, SourceIndex, EpisodeNumber and
        // SelectionRevision together, after the base set check.
        return base.IsVisible(user, skipAllowedTagsCheck)
            && NativeWatchOrderSyncService.Current.IsMissingEpisodeVisible(this, user);
    }
}
