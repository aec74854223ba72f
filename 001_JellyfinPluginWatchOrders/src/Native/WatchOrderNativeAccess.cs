/*
 * Shared store for folder visibility checks; assign it before any folder is queried.
 */
using Jellyfin.Plugin.WatchOrders.Data;

namespace Jellyfin.Plugin.WatchOrders.Native;

internal static class WatchOrderNativeAccess
{
    public static WatchOrderStore Store { get; set; } = null!;
}
