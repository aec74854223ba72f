/*
 * Registers the plugin's watch-order types with the server's dependency-injection container:
 * shared singletons, two hosted services that start with the host, a scheduled task, and the
 * plugin assembly's MVC controllers.
 */
using Microsoft.Extensions.DependencyInjection;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Tasks;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Services;
using Jellyfin.Plugin.WatchOrders.ScheduledTasks;
using Jellyfin.Plugin.WatchOrders.Native;

namespace Jellyfin.Plugin.WatchOrders;

/// <summary>
/// Registers plugin services in Jellyfin's supported dependency-injection container.
/// </summary>
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection services, IServerApplicationHost applicationHost)
    {
        // Singleton registration means every consumer receives the same instance for the
        // container's lifetime.
        services.AddSingleton<WatchOrderStore>();
        services.AddSingleton<WatchOrderExpansionService>();
        services.AddSingleton<NativeWatchOrderSyncService>();

        services.AddSingleton<WatchOrderProjection>();
        // Hosted services are started in registration order, so this one starts before the native
        // initializer below.
        services.AddHostedService<WatchOrderStoreInitializer>();
        services.AddHostedService<NativeWatchOrderInitializer>();
        services.AddSingleton<IScheduledTask, InjectStartupTask>();

        // Adding the plugin assembly as an application part lets MVC discover the controllers it
        // contains.
        services.AddMvc().AddApplicationPart(typeof(Plugin).Assembly);
    }
}
