namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// One inclusive range of positive, 1-based numbers. A null end is an open range that extends upward.
/// </summary>
public sealed record NumberRange(int Start, int? End);
