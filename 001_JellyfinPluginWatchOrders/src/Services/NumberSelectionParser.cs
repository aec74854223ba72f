/*
 * Parses comma-separated numbers and ranges into a NumberSelection. Empty input means everything
 * from 1 onward, and special keywords are accepted only when allowed. Each token becomes a
 * NumberRange, and the result goes through NumberSelection.Normalize. Any bad token fails the
 * whole parse and returns the default selection with an error message.
 */
using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.WatchOrders.Services;

public static class NumberSelectionParser
{
    public static bool TryParse(
        string? input,
        bool allowSpecial,
        out NumberSelection selection,
        out string error)
    {
        input = input?.Trim();
        if (string.IsNullOrEmpty(input))
        {
            selection = NumberSelection.Default;
            error = string.Empty;
            return true;
        }

        var ranges = new List<NumberRange>();
        bool includesSpecial = false;
        foreach (string token in input.Split(
            ',', StringSplitOptions.TrimEntries))
        {
            // Empty tokens from inputs like "1,,2" or a trailing comma are rejected rather than
            // skipped.
            if (string.IsNullOrEmpty(token))
            {
                selection = NumberSelection.Default;
                error = "Empty values are not allowed.";
                return false;
            }

            // When specials are not allowed, these words fall through to range parsing and fail
            // there as invalid tokens.
            if (allowSpecial && (token.Equals("special", StringComparison.OrdinalIgnoreCase)
                || token.Equals("sp", StringComparison.OrdinalIgnoreCase)
                || token.Equals("s", StringComparison.OrdinalIgnoreCase)))
            {
                includesSpecial = true;
                continue;
            }

            if (!TryParseRange(token, out NumberRange? range))
            {
                selection = NumberSelection.Default;
                error = $"'{token}' is not a valid number or range.";
                return false;
            }

            ranges.Add(range!);
        }

        selection = NumberSelection.Normalize(ranges, includesSpecial);
        error = string.Empty;
        return true;
    }

    private static bool TryParseRange(
        string token,
        out NumberRange? range)
    {
        range = null;
        // The input "-5" parses as the integer -5 and fails the positive check here, so it reaches
        // the hyphen branch and becomes the range 1-5.
        if (int.TryParse(token, out int single) && single > 0)
        {
            range = new NumberRange(single, single);
            return true;
        }

        int separator = token.IndexOf("-", StringComparison.Ordinal);
        // Exactly one hyphen is required, so "1-2-3" is rejected.
        if (separator < 0
            || separator != token.LastIndexOf("-", StringComparison.Ordinal))
        {
            return false;
        }

        string startText = token[..separator].Trim();
        string endText = token[(separator + 1)..].Trim();
        if (startText.Length == 0 && endText.Length == 0)
        {
            range = new NumberRange(1, null);
            return true;
        }

        bool hasStart = int.TryParse(
            startText,
            out int start) && start > 0;
        bool hasEnd = int.TryParse(endText, out int end) && end > 0;
        if ((startText.Length > 0 && !hasStart)
            || (endText.Length > 0 && !hasEnd))
        {
            return false;
        }

        // A missing start defaults to 1, so "-4" means 1-4 and "-" means 1 onward.
        start = hasStart ? start : 1;
        // Reversed bounds such as "5-3" are rejected rather than swapped.
        if (hasEnd && end < start)
        {
            return false;
        }

        range = new NumberRange(start, hasEnd ? end : null);
        return true;
    }
}
