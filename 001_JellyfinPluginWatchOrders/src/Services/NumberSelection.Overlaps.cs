using System.Linq;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// A normalized, merged set of inclusive integer ranges (1-based) with an optional special
/// entry. Open ranges (no end) are stored with <see cref="NumberRange.End"/> = null.
/// </summary>
public sealed partial record NumberSelection
{
    /// <summary>
    /// Determines whether any included number falls within a source range.
    /// </summary>
    /// <param name="first">The first source number.</param>
    /// <param name="last">The last source number.</param>
    /// <returns>True when any included number is within the range.</returns>
    public bool Overlaps(int first, int last)
    {
        return Ranges.Any(range => range.Start <= last && (!range.End.HasValue || range.End.Value >= first));
    }
}
