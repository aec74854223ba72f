namespace Jellyfin.Plugin.WatchOrders.Models;

public sealed record WatchOrderSetRecord(
    Guid Id,
    string Name,
    string Description,
    string Visibility,
    Guid? OwnerUserId,
    bool Enabled,
    bool IsHiddenForUser,
    int SortIndex,
    string ArtworkSource,
    DateTime CreatedUtc,
    DateTime UpdatedUtc);

public sealed record WatchOrderRecord(
    Guid Id,
    Guid SetId,
    string Name,
    string Description,
    int SortIndex,
    string ArtworkSource,
    DateTime CreatedUtc,
    DateTime UpdatedUtc);
