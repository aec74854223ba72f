namespace Jellyfin.Plugin.WatchOrders.Data;

/// <summary>
/// Missing: not in the library, shown as a placeholder only when the user shows missing items.
/// Restricted: in the library but not visible to the user, never shown.
/// </summary>
public enum EntryAvailability
{
    Available,
    Missing,
    Restricted
}
