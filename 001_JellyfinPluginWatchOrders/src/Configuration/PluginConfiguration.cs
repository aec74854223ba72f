using MediaBrowser.Model.Plugins;

namespace Jellyfin.Plugin.WatchOrders.Configuration
{
    /// <summary>
    /// Plugin configuration.
    /// </summary>
    public sealed class PluginConfiguration : BasePluginConfiguration
    {
    }
}
