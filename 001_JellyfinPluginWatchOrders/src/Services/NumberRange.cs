/*
 * Inclusive range; a null End leaves it unbounded above, as NumberSelection reads it.
 */
namespace Jellyfin.Plugin.WatchOrders.Services;

public sealed record NumberRange(int Start, int? End);
