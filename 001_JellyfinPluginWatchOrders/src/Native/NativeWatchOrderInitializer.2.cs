using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.WatchOrders.Configuration;
using Jellyfin.Plugin.WatchOrders.Models;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Playlists;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.WatchOrders.Native;

public sealed class NativeWatchOrderInitializer : IHostedService
{
    private readonly NativeWatchOrderSyncService sync;

    public NativeWatchOrderInitializer(NativeWatchOrderSyncService sync) => this.sync = sync;
    public Task StartAsync(CancellationToken cancellationToken) => sync.SynchronizeAsync(cancellationToken);
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
