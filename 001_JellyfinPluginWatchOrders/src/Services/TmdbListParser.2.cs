using System;
using System.Collections.Generic;
using System.Linq;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// Parses TMDb ID lists.
/// </summary>
public static class TmdbListParser
{
    /// <summary>
    /// Parses distinct TMDb numeric identifiers.
    /// </summary>
    /// <param name="input">The input text.</param>
    /// <param name="ids">The TMDb identifiers.</param>
    /// <param name="error">The validation error.</param>
    /// <returns>True when the text is valid.</returns>
    public static bool TryParse(string? input, out IReadOnlyList<string> ids, out string error)
    {
        var parsed = new List<string>();
        foreach (var id in (input ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!id.All(char.IsAsciiDigit))
            {
                ids = [];
                error = $"'{id}' is not a TMDb id.";
                return false;
            }

            if (!parsed.Contains(id, StringComparer.Ordinal))
            {
                parsed.Add(id);
            }
        }

        ids = parsed;
        error = string.Empty;
        return true;
    }
}
