using Jellyfin.Plugin.WatchOrders.Data;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Querying;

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

    public override bool IsPreSorted => true;

    public override bool SupportsUserDataFromChildren => false;

    protected override QueryResult<BaseItem> GetItemsInternal(InternalItemsQuery query)
    {
        return new QueryResult<BaseItem>(
            query.User is null
                ? []
                : Children
                    .OfType<WatchOrderSetFolder>()
                    .Where(item => item.IsVisible(query.User))
                    .OrderBy(item => item.SortName, StringComparer.Ordinal)
                    .Cast<BaseItem>()
                    .ToArray());
    }

    protected override IEnumerable<BaseItem> GetNonCachedChildren(IDirectoryService directoryService)
    {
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
        return Task.CompletedTask;
    }
}
