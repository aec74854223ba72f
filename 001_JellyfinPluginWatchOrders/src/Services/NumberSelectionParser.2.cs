using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// Parses admin selection text.
/// </summary>
public static class NumberSelectionParser
{
    /// <summary>
    /// Parses an admin selection.
    /// Blank input yields the default selection.
    /// </summary>
    /// <param name="input">The input text.</param>
    /// <param name="allowSpecial">Whether special tokens are valid.</param>
    /// <param name="selection">The parsed selection.</param>
    /// <param name="error">The validation error.</param>
    /// <returns>True when the text is valid.</returns>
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
        var includesSpecial = false;
        foreach (var rawToken in input.Split(',', StringSplitOptions.TrimEntries))
        {
            var token = rawToken.Trim();
            if (token.Length == 0)
            {
                selection = NumberSelection.Default;
                error = "Empty values are not allowed.";
                return false;
            }

            if ((allowSpecial && token.Equals("special", StringComparison.OrdinalIgnoreCase)) ||
                (allowSpecial && token.Equals("sp", StringComparison.OrdinalIgnoreCase)) ||
                (allowSpecial && token.Equals("s", StringComparison.OrdinalIgnoreCase)))
            {
                includesSpecial = true;
                continue;
            }

            if (!TryParseRange(token, out var range))
            {
                selection = NumberSelection.Default;
                error = $"'{token}' is not a valid number or range.";
                return false;
            }

            ranges.Add(range!);
        }

        if (ranges.Count == 0 && !includesSpecial)
        {
            selection = NumberSelection.Default;
            error = "Select at least one number or range.";
            return false;
        }

        selection = NumberSelection.Normalize(ranges, includesSpecial);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Parses a single token: <c>12</c>, <c>5-9</c>, <c>-7</c> (1 through 7), or the
    /// open range <c>5-</c> (5 through the end).
    /// </summary>
    /// <param name="token">A trimmed, non-empty token.</param>
    /// <param name="range">The parsed range.</param>
    /// <returns>True when the token is valid.</returns>
    private static bool TryParseRange(string token, out NumberRange? range)
    {
        range = null;

        if (int.TryParse(token, out var single) && single > 0)
        {
            range = new NumberRange(single, single);
            return true;
        }

        var separator = token.IndexOf("-", StringComparison.Ordinal);
        if (separator < 0 || separator != token.LastIndexOf("-", StringComparison.Ordinal))
        {
            // No separator, or more than one: the token is neither a range nor a single number.
            return false;
        }

        var startText = token[..separator].Trim();
        var endText = token[(separator + 1)..].Trim();

        // A lone separator is the open-ended shorthand, written "-" on screen.
        if (startText.Length == 0 && endText.Length == 0)
        {
            range = new NumberRange(1, null);
            return true;
        }

        var startIsNumber = int.TryParse(startText, out var start) && start > 0;
        var endIsNumber = int.TryParse(endText, out var end) && end > 0;
        if ((startText.Length > 0 && !startIsNumber) || (endText.Length > 0 && !endIsNumber))
        {
            return false;
        }

        start = startIsNumber ? start : 1;
        if (endIsNumber && end < start)
        {
            return false;
        }

        range = new NumberRange(start, endIsNumber ? end : null);
        return true;
    }
}
