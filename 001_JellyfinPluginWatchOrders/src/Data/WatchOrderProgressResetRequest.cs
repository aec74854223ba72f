/*
 * Carries a parent id as text and an optional item id that is null when omitted.
 */
namespace Jellyfin.Plugin.WatchOrders.Data;

public sealed record WatchOrderProgressResetRequest(string ParentId, string? ItemId = null);
