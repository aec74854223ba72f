/*
 * Forwards each refresh request to the native sync service's QueueSynchronization. The class keeps
 * no state besides the reference to that service.
 */
using System.Collections.Concurrent;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using Jellyfin.Plugin.WatchOrders.Configuration;
using Jellyfin.Plugin.WatchOrders.Models;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.WatchOrders.Services;

public sealed class WatchOrderProjection
{
	private readonly Native.NativeWatchOrderSyncService nativeSync;
	public WatchOrderProjection(Native.NativeWatchOrderSyncService nativeSync) => this.nativeSync = nativeSync;
	public void QueueRefresh() => nativeSync.QueueSynchronization();
}
