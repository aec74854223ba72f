using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jellyfin.Plugin.Multilang.Services;

/// <summary>
/// Whole-set sorting, name filtering and paging for the items proxy, applied only
/// when the request's sort/paging controls (<see cref="ItemsProxyControls"/>)
/// request the local-paging slicing branch. Ordering mirrors Jellyfin's own
/// comparers (title-article stripped, number-padded normalised sort name then
/// production year, case-insensitive culture ordering).
/// </summary>
public static class ItemsProxySorting
{
    /// <summary>
    /// Sorts and page-slices the response using the same article list for every item.
    /// </summary>
    public static void Apply(
        JsonNode root,
        ItemsProxyControls controls,
        CultureInfo culture,
        string[] titleArticles)
        => Apply(root, controls, culture, _ => titleArticles);

    /// <summary>
    /// Sorts and page-slices the response's Items array in place (the serialised
    /// body itself, so DTO fields pass through untouched) and, when present,
    /// patches TotalRecordCount and echoes the applied StartIndex. The
    /// <paramref name="titleArticlesForItem"/> callback receives each item's JSON
    /// object and returns its article list.
    /// </summary>
    public static void Apply(
        JsonNode root,
        ItemsProxyControls controls,
        CultureInfo culture,
        Func<JsonObject, string[]> titleArticlesForItem)
    {
        if (!controls.ApplyLocalPaging)
        {
            return;
        }

        if (!TryGetItemsArray(root, out var items))
        {
            return;
        }

        var objects = items.OfType<JsonObject>().ToList();
        var specs = BuildSortSpecs(controls.SortBy);
        if (specs.Length > 0 && objects.Count > 1)
        {
            objects = Sort(objects, specs, controls.SortOrder, culture, titleArticlesForItem);
        }

        objects = FilterByNameStartsWith(objects, controls.NameStartsWith, culture, titleArticlesForItem);
        var total = objects.Count;
        objects = Slice(objects, controls.StartIndex, controls.Limit);

        items.Clear();
        foreach (var item in objects)
        {
            items.Add(item);
        }

        if (root is JsonObject envelope && envelope.ContainsKey("TotalRecordCount"))
        {
            envelope["TotalRecordCount"] = total;
            envelope["StartIndex"] = Math.Clamp(controls.StartIndex, 0, total);
        }
    }

    /// <summary>
    /// Resolves the locale for title-article sort stripping: a configured locale
    /// other than "Auto" wins, otherwise the client's locale is used.
    /// </summary>
    public static string ResolveSortLocale(string? configuredLocale, string? clientLocale)
    {
        var configured = (configuredLocale ?? string.Empty).Trim();
        if (configured.Length > 0 && !configured.Equals("Auto", StringComparison.OrdinalIgnoreCase))
        {
            return configured;
        }

        return (clientLocale ?? string.Empty).Trim();
    }

    /// <summary>
    /// Resolves the ordering culture for a sort-locale value: a valid culture name
    /// uses that culture's ordering, otherwise (empty or an unknown culture name)
    /// the invariant culture is used.
    /// </summary>
    public static CultureInfo GetSortCulture(string? sortLocale)
    {
        var value = (sortLocale ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return CultureInfo.InvariantCulture;
        }

        try
        {
            return CultureInfo.GetCultureInfo(value);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    /// <summary>
    /// Builds the article list for stripping during ordering: the AlwaysApply
    /// custom entries plus the article family for the title language. With
    /// <paramref name="ignoreArticles"/> off the list is empty, which disables
    /// stripping (plain order).
    /// </summary>
    public static string[] GetSortArticles(
        SortArticleCatalog articleCatalog,
        System.Collections.Generic.IReadOnlyList<Configuration.SortArticleEntry> configuredArticles,
        string titleLanguage,
        bool ignoreArticles = true)
    {
        if (!ignoreArticles)
        {
            return Array.Empty<string>();
        }

        var alwaysSets = configuredArticles.Where(e => e.AlwaysApply == true).SelectMany(e => SplitArticles(e.Articles));
        var forLanguage = GetLanguageArticles(articleCatalog, configuredArticles, titleLanguage);
        return alwaysSets.Concat(forLanguage).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Resolves the article family for a title language: a custom article entry
    /// for that language (exact tag, then primary subtag), else the built-in
    /// articles for the language, then its primary subtag.
    /// </summary>
    private static string[] GetLanguageArticles(
        SortArticleCatalog articleCatalog,
        System.Collections.Generic.IReadOnlyList<Configuration.SortArticleEntry> configured,
        string titleLanguage)
    {
        var language = (titleLanguage ?? string.Empty).Trim();
        if (language.Length == 0)
        {
            return Array.Empty<string>();
        }

        var configuredMatch = configured.FirstOrDefault(
                e => e.Language.Equals(language, StringComparison.OrdinalIgnoreCase))
            ?? configured.FirstOrDefault(
                e => language.StartsWith(e.Language + "-", StringComparison.OrdinalIgnoreCase));
        if (configuredMatch is not null)
        {
            return SplitArticles(configuredMatch.Articles);
        }

        var builtIns = articleCatalog.GetBuiltIns();
        if (builtIns.TryGetValue(language, out var exact))
        {
            return exact;
        }

        var separator = language.IndexOf('-', StringComparison.Ordinal);
        return separator > 0 && builtIns.TryGetValue(language[..separator], out var primary)
            ? primary
            : Array.Empty<string>();
    }

    private static string[] SplitArticles(string articles) => articles
        .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    private static bool TryGetItemsArray(JsonNode? root, out JsonArray items)
    {
        if (root is JsonObject envelope && envelope["Items"] is JsonArray envelopeItems)
        {
            items = envelopeItems;
            return true;
        }

        if (root is JsonArray direct)
        {
            items = direct;
            return true;
        }

        items = new JsonArray();
        return false;
    }

    private static SortSpec[] BuildSortSpecs(string sortBy)
    {
        var fields = (sortBy ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(f => f.Length > 0)
            .ToList();
        if (fields.Count == 0)
        {
            return Array.Empty<SortSpec>();
        }

        // Always append the SortName/ProductionYear tiebreakers Jellyfin appends
        // unless already named.
        if (!fields.Any(f => f.Equals("SortName", StringComparison.OrdinalIgnoreCase)))
        {
            fields.Add("SortName");
        }

        if (!fields.Any(f => f.Equals("ProductionYear", StringComparison.OrdinalIgnoreCase)))
        {
            fields.Add("ProductionYear");
        }

        return fields.Select(f => new SortSpec(f, KindFor(f))).ToArray();
    }

    private static SortKind KindFor(string field) => field.ToLowerInvariant() switch
    {
        "sortname" => SortKind.SortName,
        "seriessortname" => SortKind.SeriesSortName,
        "random" => SortKind.Random,
        "isfolder" or "productionyear" or "playcount" or "communityrating"
            or "criticrating" or "runtimeticks" or "runtime"
            or "indexnumber" or "parentindexnumber" => SortKind.Number,
        "premieredate" or "datecreated" or "dateplayed" => SortKind.Date,
        _ => SortKind.Text,
    };

    private static List<JsonObject> Sort(
        List<JsonObject> items,
        SortSpec[] specs,
        string sortOrder,
        CultureInfo culture,
        Func<JsonObject, string[]> titleArticlesForItem)
    {
        var descending = sortOrder
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault()
            ?.Equals("Descending", StringComparison.OrdinalIgnoreCase) ?? false;
        var comparer = StringComparer.Create(culture, ignoreCase: true);

        // Compute each item's keys once.
        var keyed = items
            .Select(item => (Item: item, Values: specs
                .Select(spec => ValueFor(item, spec, culture, titleArticlesForItem(item))).ToArray()))
            .ToList();

        keyed.Sort((left, right) =>
        {
            for (var i = 0; i < specs.Length; i++)
            {
                var l = left.Values[i];
                var r = right.Values[i];
                if (!l.HasValue && !r.HasValue)
                {
                    continue;
                }

                if (!l.HasValue)
                {
                    return descending ? 1 : -1;
                }

                if (!r.HasValue)
                {
                    return descending ? -1 : 1;
                }

                var comparison = specs[i].Kind is SortKind.Text or SortKind.SortName or SortKind.SeriesSortName
                    ? comparer.Compare(l.Text, r.Text)
                    : l.Number.CompareTo(r.Number);
                if (comparison != 0)
                {
                    return descending ? -comparison : comparison;
                }
            }

            return 0;
        });

        return keyed.Select(v => v.Item).ToList();
    }

    /// <summary>
    /// Returns a value-less default when the serialised item lacks the sort value
    /// (missing, unparseable or blank) so the missing-value ordering applies.
    /// </summary>
    private static SortValue ValueFor(JsonObject item, SortSpec spec, CultureInfo culture, string[] titleArticles) => spec.Kind switch
    {
        SortKind.Random => new SortValue(true, string.Empty, Random.Shared.NextDouble()),
        SortKind.SortName => new SortValue(
            true,
            NormalizeSortText(GetString(item, "Name"), titleArticles, culture),
            0),
        SortKind.SeriesSortName => new SortValue(
            true,
            NormalizeSortText(GetString(item, "SeriesName"), titleArticles, culture),
            0),
        SortKind.Number => TryGetNumber(item, spec.Field, out var number)
            ? new SortValue(true, string.Empty, number)
            : default,
        SortKind.Date => TryGetDate(item, spec.Field, out var date)
            ? new SortValue(true, string.Empty, date)
            : default,
        _ => string.IsNullOrWhiteSpace(GetString(item, spec.Field))
            ? default
            : new SortValue(true, GetString(item, spec.Field), 0),
    };

    private static List<JsonObject> FilterByNameStartsWith(
        List<JsonObject> items,
        string? prefix,
        CultureInfo culture,
        Func<JsonObject, string[]> titleArticlesForItem)
    {
        prefix = (prefix ?? string.Empty).Trim();
        if (prefix.Length == 0)
        {
            return items;
        }

        // Match after removing the item's title article, comparing case-insensitively
        // under the active culture. Like sorting, the articles are resolved per item.
        return items
            .Where(i => culture.CompareInfo.IsPrefix(
                StripArticle(GetString(i, "Name"), titleArticlesForItem(i)),
                prefix,
                CompareOptions.IgnoreCase))
            .ToList();
    }

    private static List<JsonObject> Slice(List<JsonObject> items, int startIndex, int limit)
    {
        startIndex = Math.Clamp(startIndex, 0, items.Count);
        return limit > 0
            ? items.Skip(startIndex).Take(limit).ToList()
            : startIndex > 0 ? items.Skip(startIndex).ToList() : items;
    }

    /// <summary>
    /// Jellyfin's normalised sort name: title article removed, case-folded under the
    /// active culture, and numeric runs zero-padded to width 10 so natural numeric
    /// order is preserved.
    /// </summary>
    private static string NormalizeSortText(string value, string[] titleArticles, CultureInfo culture)
        => PadNumberSequences(StripArticle(value, titleArticles)).ToLower(culture);

    private static string StripArticle(string value, string[] titleArticles)
    {
        var trimmed = (value ?? string.Empty).Trim();
        foreach (var article in titleArticles)
        {
            var candidate = article.Trim();
            if (candidate.Length == 0 || trimmed.Length <= candidate.Length)
            {
                continue;
            }

            var apostrophe = candidate.EndsWith("'", StringComparison.Ordinal);
            if (trimmed.StartsWith(candidate + (apostrophe ? string.Empty : " "), StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[candidate.Length..].TrimStart();
            }
        }

        return trimmed;
    }

    private static string PadNumberSequences(string input)
    {
        if (!input.Any(char.IsDigit))
        {
            return input;
        }

        var appendLength = 10;
        var builder = new System.Text.StringBuilder(input.Length + 8);
        var start = 0;
        while (start < input.Length)
        {
            if (!char.IsDigit(input[start]))
            {
                builder.Append(input[start]);
                start++;
                continue;
            }

            var current = start;
            while (current < input.Length && char.IsDigit(input[current]))
            {
                current++;
            }

            var length = current - start;
            if (length < appendLength)
            {
                builder.Append('0', appendLength - length);
            }

            builder.Append(input, start, length);
            start = current;
        }

        return builder.ToString();
    }

    private static string GetString(JsonObject item, string property)
    {
        if (!item.TryGetPropertyValue(property, out var node) || node is null)
        {
            return string.Empty;
        }

        return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToString();
    }

    private static bool TryGetNumber(JsonObject item, string property, out double value)
    {
        value = 0;
        if (!item.TryGetPropertyValue(property, out var node) || node is null)
        {
            return false;
        }

        if (node is JsonValue jv)
        {
            if (jv.TryGetValue<double>(out value))
            {
                return true;
            }

            if (jv.TryGetValue<bool>(out var b))
            {
                value = b ? 1 : 0;
                return true;
            }

            if (jv.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
        }

        return double.TryParse(node.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetDate(JsonObject item, string property, out double value)
    {
        value = 0;
        if (!DateTimeOffset.TryParse(GetString(item, property), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
        {
            return false;
        }

        value = date.UtcTicks;
        return true;
    }

    private readonly record struct SortSpec(string Field, SortKind Kind);

    private readonly record struct SortValue(bool HasValue, string Text, double Number);

    private enum SortKind
    {
        Text,
        Number,
        Date,
        SortName,
        SeriesSortName,
        Random,
    }
}
