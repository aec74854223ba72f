using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// A normalized, merged set of inclusive integer ranges (1-based) with an optional special
/// entry. Open ranges (no end) are stored with <see cref="NumberRange.End"/> = null.
/// </summary>
public sealed record NumberSelection(IReadOnlyList<NumberRange> Ranges, bool IncludesSpecial)
{
    /// <summary>
    /// Gets the default selection: the first episode or season onward.
    /// </summary>
    public static NumberSelection Default => new(new[] { new NumberRange(1, null) }, false);

    /// <summary>
    /// Determines whether a number is selected.
    /// </summary>
    /// <param name="number">The season or episode number.</param>
    /// <returns>True when the number is selected.</returns>
    public bool Includes(int number)
    {
        return Ranges.Any(range =>
            number >= range.Start && (!range.End.HasValue || number <= range.End.Value));
    }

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

    /// <summary>
    /// Converts the selection to canonical input text.
    /// </summary>
    /// <param name="allowSpecial">Whether special is representable.</param>
    /// <returns>The canonical selection text.</returns>
    public string ToDisplayText(bool allowSpecial)
    {
        var parts = Ranges
            .Select(range => !range.End.HasValue
                ? (range.Start == 1 ? "-" : $"{range.Start}-")
                : range.Start == range.End.Value
                    ? range.Start.ToString(CultureInfo.InvariantCulture)
                    : $"{range.Start}-{range.End.Value}")
            .ToList();
        if (allowSpecial && IncludesSpecial)
        {
            parts.Insert(0, "Special");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Serializes the selection using the versioned JSON shape.
    /// </summary>
    /// <returns>The stored JSON.</returns>
    public string ToJson()
    {
        return JsonSerializer.Serialize(new StoredSelection(
            Ranges.Select(range => new int?[] { range.Start, range.End }).ToArray(),
            IncludesSpecial));
    }

    /// <summary>
    /// Deserializes a selection, falling back to the default when the value is absent or malformed.
    /// </summary>
    /// <param name="json">The stored JSON.</param>
    /// <param name="allowSpecial">Whether special is representable.</param>
    /// <returns>The normalized selection.</returns>
    public static NumberSelection FromJson(string? json, bool allowSpecial)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Default;
        }

        try
        {
            var data = JsonSerializer.Deserialize<StoredSelection>(json);
            if (data?.Ranges is null)
            {
                return Default;
            }

            return Normalize(
                data.Ranges.Select(range => new NumberRange(range[0] ?? 0, range.Length > 1 ? range[1] : null)),
                allowSpecial && data.IncludesSpecial);
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    /// <summary>
    /// Sorts, removes invalid ranges, and merges the selected values.
    /// </summary>
    /// <param name="ranges">The candidate ranges.</param>
    /// <param name="includesSpecial">Whether special is selected.</param>
    /// <returns>The normalized selection.</returns>
    internal static NumberSelection Normalize(IEnumerable<NumberRange> ranges, bool includesSpecial)
    {
        var sorted = ranges
            .Where(range => range.Start > 0 && (!range.End.HasValue || range.End.Value >= range.Start))
            .OrderBy(range => range.Start)
            .ThenBy(range => range.End ?? int.MaxValue)
            .ToArray();

        var merged = new List<NumberRange>();
        foreach (var range in sorted)
        {
            if (merged.Count == 0)
            {
                merged.Add(range);
                continue;
            }

            var previous = merged[^1];
            if (previous.End.HasValue && range.Start > previous.End.Value + 1L)
            {
                merged.Add(range);
                continue;
            }

            var end = previous.End.HasValue && range.End.HasValue
                ? Math.Max(previous.End.Value, range.End.Value)
                : (int?)null;
            merged[^1] = new NumberRange(previous.Start, end);
        }

        return new NumberSelection(merged, includesSpecial);
    }

    private sealed record StoredSelection(int?[][] Ranges, bool IncludesSpecial);
}
