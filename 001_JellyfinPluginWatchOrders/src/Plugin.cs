using System;
using System.Collections.Generic;
using System.Globalization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using Jellyfin.Plugin.WatchOrders.Configuration;
using Jellyfin.Plugin.WatchOrders.Services.Injection;
using Jellyfin.Plugin.WatchOrders.Native;

namespace Jellyfin.Plugin.WatchOrders;

/// <summary>
/// Watch Orders plugin.
/// </summary>
public sealed class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Plugin"/> class.
    /// </summary>
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
    }

    /// <inheritdoc />
    public override string Name => "Watch Orders";

    /// <inheritdoc />
    public override Guid Id => Guid.Parse("3b0322f4-3575-4de3-bd9a-957e308b5527");

    /// <inheritdoc />
    public override void OnUninstalling()
    {
        WebScriptInjector.RemoveInjected(ApplicationPaths.WebPath);
        NativeWatchOrderSyncService.Current?.RemoveNativeLibrary();
        base.OnUninstalling();
    }

    /// <inheritdoc />
    public IEnumerable<PluginPageInfo> GetPages()
    {
        yield return new PluginPageInfo
        {
            Name = "WatchOrdersAdmin",
            DisplayName = "Watch Orders",
            EmbeddedResourcePath = string.Format(
                CultureInfo.InvariantCulture,
                "{0}.Configuration.configPage.html",
                GetType().Namespace
            ),
            EnableInMainMenu = true,
            MenuSection = "plugins",
            MenuIcon = "settings"
        };
    }
}
