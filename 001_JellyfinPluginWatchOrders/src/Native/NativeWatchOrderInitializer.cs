/*
 * Runs NativeWatchOrderSyncService.SynchronizeAsync once as the host starts, passing the startup
 * token and returning its task; stopping does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Jellyfin.Plugin.WatchOrders.Native;

public sealed class NativeWatchOrderInitializer : IHostedService
{
    private readonly NativeWatchOrderSyncService _sync;

    public NativeWatchOrderInitializer(NativeWatchOrderSyncService sync)
    {
        _sync = sync;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return _sync.SynchronizeAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
