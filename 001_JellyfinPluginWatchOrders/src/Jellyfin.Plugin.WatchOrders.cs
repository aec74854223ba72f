/*
 * Declares the plugin with its display name, fixed id and one embedded admin page listed in the
 * plugins menu, and registers its services with the host container. The store, expansion, sync and
 * progress services are singletons, so every consumer shares one instance. Two hosted services
 * start with the server, and two scheduled tasks are added as IScheduledTask implementations. On
 * uninstall, cleanup runs through WebScriptInjector.RemoveInjected with the web path and through
 * the current NativeWatchOrderSyncService before the base uninstall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jellyfin.Plugin.WatchOrders.Configuration;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Native;
using Jellyfin.Plugin.WatchOrders.ScheduledTasks;
using Jellyfin.Plugin.WatchOrders.Services;
using Jellyfin.Plugin.WatchOrders.Services.Injection;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.DependencyInjection;
#pragma warning disable 1591

namespace Jellyfin.Plugin.WatchOrders;

public sealed class Plugin
    : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public Plugin(
        IApplicationPaths applicationPaths,
        IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
    }

    public override string Name => "Watch Orders";

    /// <summary>
    /// Keep this GUID unchanged, because the server identifies the plugin by Id.
    /// </summary>
    public override Guid Id => Guid.Parse(
        "3b0322f4-3575-4de3-bd9a-957e308b5527");

    public override void OnUninstalling()
    {
        WebScriptInjector.RemoveInjected(ApplicationPaths.WebPath);
        // The null-conditional call skips this cleanup when no sync service instance has been set
        // as Current.
        NativeWatchOrderSyncService.Current?.RemoveNativeLibrary();
        base.OnUninstalling();
    }

    public IEnumerable<PluginPageInfo> GetPages()
    {
        yield return new PluginPageInfo
        {
            Name = "WatchOrdersAdmin",
            DisplayName = "Watch Orders",
            EmbeddedResourcePath = string.Format(
                CultureInfo.InvariantCulture,
                "{0}.Configuration.configPage.html",
                GetType().Namespace),
            EnableInMainMenu = true,
            MenuSection = "plugins",
            MenuIcon = "settings"
        };
    }
}

public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(
        IServiceCollection services,
        IServerApplicationHost applicationHost)
    {
        services.AddSingleton<WatchOrderStore>();
        services.AddSingleton<WatchOrderExpansionService>();
        services.AddSingleton<NativeWatchOrderSyncService>();
        services.AddSingleton<WatchOrderProgressService>();
        services.AddHostedService<NativeWatchOrderInitializer>();
        services.AddHostedService<WatchOrderPlaybackObserver>();
        services.AddSingleton<IScheduledTask, InjectStartupTask>();
        services.AddSingleton<IScheduledTask, CleanupProgressTask>();

        // Adding this assembly as an application part lets MVC discover the controllers defined in
        // the plugin.
        services.AddMvc().AddApplicationPart(typeof(Plugin).Assembly);
    }
}
