/*
 * Holds a sorted, merged set of positive number ranges plus a flag for specials. Normalize sorts
 * the ranges and merges any that overlap or touch. FromJson validates the stored [start, end]
 * pairs and then runs them through Normalize again, so a stored selection comes back in canonical
 * form. The specials flag survives only when the caller allows specials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Jellyfin.Plugin.WatchOrders.Services;

public sealed partial record NumberSelection(
    IReadOnlyList<NumberRange> Ranges,
    bool IncludesSpecial)
{
    /// <summary>
    /// Each range is stored as a two-element array [start, end], with a null end for an open range.
    /// </summary>
    private sealed record StoredSelection(
        int?[][] Ranges,
        bool IncludesSpecial);

    public static NumberSelection Default => new(
        [new NumberRange(1, null)],
        false);

    public bool Includes(int number)
        => Ranges.Any(range => number >= range.Start
            && (range.End is null || number <= range.End.Value));

    public string ToDisplayText(bool allowSpecial)
    {
        // An open range from 1 prints as "-", other open ranges as "5-", single numbers as "3",
        // and others as "2-4".
        List<string> parts = Ranges.Select(range => range.End is null
            ? range.Start == 1 ? "-" : $"{range.Start}-"
            : range.Start == range.End.Value
                ? range.Start.ToString(CultureInfo.InvariantCulture)
                : $"{range.Start}-{range.End.Value}").ToList();
        if (allowSpecial && IncludesSpecial)
        {
            parts.Insert(0, "Special");
        }

        return string.Join(", ", parts);
    }

    public string ToJson()
        => JsonSerializer.Serialize(new StoredSelection(
            Ranges.Select(range => new int?[]
            {
                range.Start,
                range.End
            }).ToArray(),
            IncludesSpecial));

    public static NumberSelection FromJson(
        string json,
        bool allowSpecial)
    {
        StoredSelection stored = JsonSerializer.Deserialize<StoredSelection>(json)
            ?? throw new JsonException("Missing show selection.");

        // Any malformed pair rejects the whole selection: the array length must be 2, the start
        // must be positive, and any end must not be below the start.
        if (stored.Ranges is null || stored.Ranges.Any(range =>
            range is not { Length: 2 }
            || range[0] is not > 0
            || range[1] is { } end && end < range[0]))
        {
            throw new JsonException("Invalid stored number range.");
        }

        return Normalize(
            stored.Ranges.Select(range => new NumberRange(
                range[0]!.Value,
                range[1])),
            allowSpecial && stored.IncludesSpecial);
    }

    internal static NumberSelection Normalize(
        IEnumerable<NumberRange> ranges,
        bool includesSpecial)
    {
        NumberRange[] valid = ranges
            .Where(range => range.Start > 0
                && (range.End is null || range.End.Value >= range.Start))
            .OrderBy(range => range.Start)
            .ThenBy(range => range.End ?? int.MaxValue)
            .ToArray();
        var normalized = new List<NumberRange>();
        foreach (NumberRange range in valid)
        {
            if (normalized.Count == 0)
            {
                normalized.Add(range);
                continue;
            }

            NumberRange previous = normalized[^1];
            // Ranges join when they overlap or touch; the check uses long so an End of
            // int.MaxValue cannot overflow. For example, 1-3, 4-6 and 8- become 1-6 and 8-. An
            // open previous range absorbs everything after it, since the ranges are sorted by
            // start.
            if (previous.End is not null
                && range.Start > previous.End.Value + 1L)
            {
                normalized.Add(range);
                continue;
            }

            // The merged range stays open if either side is open; otherwise it takes the larger
            // end.
            int? mergedEnd = previous.End is { } previousEnd
                && range.End is { } rangeEnd
                ? Math.Max(previousEnd, rangeEnd)
                : null;
            normalized[^1] = previous with { End = mergedEnd };
        }

        return new NumberSelection(normalized, includesSpecial);
    }
}
