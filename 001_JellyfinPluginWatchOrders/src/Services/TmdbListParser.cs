/*
 * Reads stored collection blacklists from JSON and parses the admin's comma-separated TMDb ids
 * into a de-duplicated list of digit-only strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Jellyfin.Plugin.WatchOrders.Services;

public static class TmdbListParser
{
    public static IReadOnlyList<string> FromJson(string json)
        => JsonSerializer.Deserialize<string[]>(json)
            ?? throw new JsonException("Missing collection blacklist.");

    public static bool TryParse(
        string? input,
        out IReadOnlyList<string> ids,
        out string error)
    {
        var parsed = new List<string>();
        foreach (string id in (input ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries))
        {
            // Each id must be all ASCII digits. Empty entries were already removed, so "1,,2"
            // passes, unlike in NumberSelectionParser.
            if (!id.All(char.IsAsciiDigit))
            {
                ids = [];
                error = $"'{id}' is not a TMDb id.";
                return false;
            }

            // Duplicates are dropped, keeping the order of each id's first occurrence.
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
