/*
 * Wires the plugin into the server's dependency injection. It adds this assembly's controllers to
 * MVC and a named HTTP client that does not follow redirects. It registers one shared instance of
 * each store, provider, refresh, items proxy, asset and backup service. It also adds a hosted
 * cache invalidation service and three scheduled tasks.
 */
using Jellyfin.Plugin.Multilang;
using MediaBrowser.Controller.Plugins;
using Jellyfin.Plugin.Multilang.ScheduledTasks;
using Jellyfin.Plugin.Multilang.Services;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.Multilang {
    /// <summary>
    /// Plugin service registrator.
    /// </summary>
    public sealed class PluginServiceRegistrator : IPluginServiceRegistrator {
        /// <summary>
        /// Registers services.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="applicationHost">The application host.</param>
        public void RegisterServices(
            IServiceCollection services,
            MediaBrowser.Controller.IServerApplicationHost applicationHost) {
            // AddApplicationPart lets MVC discover controller classes compiled into the plugin
            // assembly; without it their routes would not be mapped.
            services.AddMvc().AddApplicationPart(typeof(Plugin).Assembly);
            // Clients created under the name "Multilang.Jellyfin" use a handler with
            // AllowAutoRedirect off, so 3xx responses reach the caller instead of being followed.
            services.AddHttpClient("Multilang.Jellyfin")
                .ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler {
                    AllowAutoRedirect = false
                });
            // Each singleton is built once per container and shared by every consumer. That is how
            // the invalidation service and the proxy code see the same ItemsProxyCache state.
            services.AddSingleton<Data.TranslationStore>();
            services.AddSingleton<ProviderCatalog>();
            services.AddSingleton<SortArticleCatalog>();
            services.AddSingleton<Services.Providers.TmdbClient>();
            services.AddSingleton<Services.Providers.FanartClient>();
            services.AddSingleton<Services.Refresh.RefreshCoordinator>();
            services.AddSingleton<Services.Refresh.RefreshService>();
            services.AddSingleton<Services.Refresh.ItemFetcher>();
            services.AddSingleton<ItemsProxyCache>();
            // As a hosted service it is started and stopped by the host, which attaches and
            // detaches its event handlers; it receives the singleton cache registered just above.
            services.AddHostedService<ItemsProxyInvalidationService>();
            services.AddSingleton<ItemsProxyRequestCoalescer>();
            services.AddSingleton<ItemsProxyPrecacheService>();
            services.AddSingleton<ItemsProxyTransformer>();
            services.AddSingleton<Services.Assets.AssetStorageService>();
            services.AddSingleton<Services.Backup.MultilangBackupService>();
            // Each task is added under IScheduledTask, so resolving all IScheduledTask services
            // yields all three.
            services.AddSingleton<IScheduledTask, InjectStartupTask>();
            services.AddSingleton<IScheduledTask, RefreshMissingTask>();
            services.AddSingleton<IScheduledTask, RefreshFullTask>();
        }
    }
}
