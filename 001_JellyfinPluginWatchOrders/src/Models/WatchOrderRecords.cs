/*
 * Holds one watch order immutably with its set, text, sort index and timestamps.
 */
namespace Jellyfin.Plugin.WatchOrders.Models;

public sealed record WatchOrderRecord(
    Guid Id,
    Guid SetId,
    string Name,
    string Description,
    int SortIndex,
    string ArtworkSource,
    DateTime CreatedUtc,
    DateTime UpdatedUtc);
