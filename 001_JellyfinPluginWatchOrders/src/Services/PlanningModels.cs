/*
 * Validates and normalizes watch-order planning entries, and parses, expands and displays lettered
 * season selections. WatchOrderEntryDefinition.Create checks a write request by entry type, clears
 * the references that type does not keep, and stores the type's selection as JSON text. For season
 * entries that JSON comes from SeasonSelection.Parse, and SelectionForDisplay later turns the
 * stored JSON back into readable text. The id normalizers are shared by both types, so entry ids
 * and season-source ids follow the same format rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.WatchOrders.Models;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// Inclusive season episode range. <see cref="End"/> is null for an open-ended range.
/// </summary>
public sealed record SeasonEpisodeRange(int SourceIndex, int Start, int? End);

/// <summary>
/// Concrete episode requested from one configured season source.
/// </summary>
public sealed record SeasonEpisodeSlot(int SourceIndex, int EpisodeNumber);

/// <summary>
/// Parsed lettered TV season selection. Letters identify configured sources and each
/// comma-separated segment forms a range, for example a1-10, c2-, a8-9 produces three concatenated parts.
/// </summary>
public sealed record SeasonSelection(
    IReadOnlyList<SeasonSource> Seasons,
    IReadOnlyList<SeasonEpisodeRange> Parts)
{
    /// <summary>
    /// Parse counts an open-ended range as one episode because its end is not yet known; Expand
    /// enforces the cap again on the episodes it actually yields.
    /// </summary>
    public const int MaximumEpisodes = 10_000;

    public static SeasonSelection Parse(IReadOnlyList<SeasonSource> sources, string expression)
    {
        if (sources is null || sources.Count == 0)
        {
            throw new ArgumentException("Add at least one season source.");
        }

        // ToArray runs the checks at once, so a bad source fails the parse before any segment is
        // read.
        var normalizedSources = sources.Select(source =>
        {
            if (source is null)
            {
                throw new ArgumentException("A season source cannot be empty.");
            }

            var tmdb = WatchOrderEntryDefinition.NormalizeTmdb(source.TmdbId);
            var imdb = WatchOrderEntryDefinition.NormalizeImdb(source.ImdbId);
            var alias = source.Alias?.Trim() ?? string.Empty;
            if (tmdb.Length == 0 && imdb.Length == 0)
            {
                throw new ArgumentException("Every season source needs a show TMDb or IMDb id.");
            }

            if (source.SeasonNumber < 0)
            {
                throw new ArgumentException("Season numbers cannot be negative.");
            }

            // An empty alias passes this check, and that source is then matched by segments that
            // carry no letters.
            if (!alias.All(char.IsAsciiLetter))
            {
                throw new ArgumentException("Season aliases may contain only letters.");
            }

            return new SeasonSource(tmdb, imdb, source.SeasonNumber, alias);
        }).ToArray();

        var parts = new List<SeasonEpisodeRange>();
        // A null expression means "1-", every episode of the source with the empty alias. An empty
        // string is different: it splits into one empty segment, which is rejected.
        foreach (var rawSegment in (expression ?? "1-").Split(','))
        {
            var segment = rawSegment.Trim();
            // The groups are the alias letters, the start number, an optional hyphen and the end
            // number; for example "c2-" gives alias c, start 2 and an open end.
            var match = Regex.Match(
                segment,
                @"^([A-Za-z]*)([0-9]*)(?:\s*(-)\s*([0-9]*))?$",
                RegexOptions.CultureInvariant);
            // The zero-length check rejects empty segments such as the one after a trailing comma
            // in "a1,".
            if (!match.Success || match.Length == 0)
            {
                throw new ArgumentException($"Invalid episode range: '{segment}'.");
            }

            var alias = match.Groups[1].Value;
            // Aliases match case-insensitively, and when several sources share an alias the first
            // one wins.
            var sourceIndex = Array.FindIndex(normalizedSources, value =>
                string.Equals(value.Alias, alias, StringComparison.OrdinalIgnoreCase));
            if (sourceIndex < 0)
            {
                throw new ArgumentException($"No season has the alias '{alias}'.");
            }

            var hasHyphen = match.Groups[3].Success;
            var firstText = match.Groups[2].Value;
            var secondText = match.Groups[4].Value;
            // A bare alias such as "a" is rejected, but "a-" is accepted and means episode 1 to
            // the end.
            if (!hasHyphen && firstText.Length == 0)
            {
                throw new ArgumentException($"Missing episode number after '{alias}'.");
            }

            // A missing start before a hyphen defaults to 1, so "-5" selects episodes 1 to 5.
            var first = firstText.Length == 0 ? 1 : PositiveNumber(firstText);
            var second = hasHyphen
                ? secondText.Length == 0 ? null : (int?)PositiveNumber(secondText)
                : first;
            if (second is not null && second < first)
            {
                throw new ArgumentException("Episode ranges must run from lower to higher numbers.");
            }

            parts.Add(new SeasonEpisodeRange(sourceIndex, first, second));
        }

        // The sum is taken in long so that large ranges cannot overflow. For a1-10, c2-, a8-9 the
        // count is 10 + 1 + 2 = 13.
        var requestedEpisodes = parts.Sum(part => part.End is null ? 1L : (long)part.End.Value - part.Start + 1L);
        if (requestedEpisodes > MaximumEpisodes)
        {
            throw new ArgumentException($"A season entry may select at most {MaximumEpisodes} episodes.");
        }

        return new SeasonSelection(normalizedSources, parts);
    }

    /// <summary>
    /// Expands every range lazily. Open ranges end at the last available episode of their source.
    /// </summary>
    public IEnumerable<SeasonEpisodeSlot> Expand(Func<int, int> lastAvailableEpisode)
    {
        // The count runs across all parts and the method is lazy, so the exception appears during
        // enumeration, once open ranges push the real total past the cap.
        var count = 0;
        foreach (var part in Parts)
        {
            // The callback receives the source index; if it returns less than Start, this part
            // yields nothing.
            var end = part.End ?? lastAvailableEpisode(part.SourceIndex);
            // A long counter keeps the loop from overflowing when the end is int.MaxValue.
            for (long episode = part.Start; episode <= end; episode++)
            {
                if (++count > MaximumEpisodes)
                {
                    throw new InvalidOperationException(
                        $"A season entry may select at most {MaximumEpisodes} episodes.");
                }

                yield return new SeasonEpisodeSlot(part.SourceIndex, (int)episode);
            }
        }
    }

    public string ToDisplayText()
    {
        return string.Join(", ", Parts.Select(part =>
        {
            var alias = Seasons[part.SourceIndex].Alias;
            // Single episodes print without a hyphen and open ranges end with one, so a8-9 and c2-
            // print back as "a8-9, c2-".
            var end = part.End switch
            {
                null => "-",
                int value when value == part.Start => string.Empty,
                int value => "-" + value.ToString(CultureInfo.InvariantCulture)
            };
            return alias + part.Start.ToString(CultureInfo.InvariantCulture) + end;
        }));
    }

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Deserializing the literal JSON null produces no object, which is reported as a JsonException
    /// rather than returned.
    /// </summary>
    public static SeasonSelection FromJson(string json) =>
        JsonSerializer.Deserialize<SeasonSelection>(json) ??
        throw new JsonException("Missing season selection.");

    private static int PositiveNumber(string text)
    {
        // NumberStyles.None rejects signs and whitespace. Values too large for int fail TryParse
        // and get the same message as zero.
        if (!int.TryParse(
                text,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var value) ||
            value <= 0)
        {
            throw new ArgumentException("Episode numbers must be positive integers.");
        }

        return value;
    }
}

/// <summary>
/// Shared planning-entry validation and display semantics.
/// </summary>
public static class WatchOrderEntryDefinition
{
    public static WatchOrderEntryRecord Create(Guid orderId, WatchOrderEntryWriteRequest request)
    {
        // The type is trimmed and lowercased before it is checked, so " Movie " is accepted as
        // movie.
        var type = (request.Type ?? string.Empty).Trim().ToLowerInvariant();
        if (!WatchOrderEntryTypes.All.Contains(type))
        {
            throw new ArgumentException("Choose a valid entry type.");
        }

        var itemId = ParseId(request.JellyfinItemId, "Jellyfin item id");
        var tmdb = NormalizeTmdb(request.TmdbId);
        var imdb = NormalizeImdb(request.ImdbId);
        var seriesTmdb = NormalizeTmdb(request.SeriesTmdbId);
        var seriesImdb = NormalizeImdb(request.SeriesImdbId);
        var displayName = request.DisplayName?.Trim() ?? string.Empty;
        var selection = string.Empty;
        var collectionOrder = "release-date";

        switch (type)
        {
            case "movie":
                RequireReference(itemId, tmdb, imdb, "A movie needs a Jellyfin, TMDb, or IMDb reference.");
                break;
            // This guard only applies when the episode has no direct Jellyfin, TMDb or IMDb
            // reference; an episode with one leaves the switch without further checks.
            case "episode" when itemId is null && string.IsNullOrEmpty(tmdb) && string.IsNullOrEmpty(imdb):
                RequireSeriesPosition(seriesTmdb, seriesImdb, request.SeasonNumber, request.EpisodeNumber);
                break;
            case "show":
                RequireReference(itemId, tmdb, imdb, "A show needs a Jellyfin, TMDb, or IMDb reference.");
                selection = ParseSelection(request.Selection, allowSpecial: true).ToJson();
                break;
            case "season":
                // A season entry keeps only its selection, because each season source carries its
                // own show ids; all direct references are cleared.
                selection = SeasonSelection.Parse(request.Seasons, request.Selection).ToJson();
                itemId = null;
                seriesTmdb = string.Empty;
                seriesImdb = string.Empty;
                tmdb = string.Empty;
                imdb = string.Empty;
                break;
            case "collection":
                RequireReference(itemId, tmdb, imdb, "A collection needs a Jellyfin, TMDb, or IMDb reference.");
                // The parsed lists are stored as JSON that SelectionForDisplay reads back as a
                // string array.
                if (!TmdbListParser.TryParse(request.Selection, out var lists, out var error))
                {
                    throw new ArgumentException(error);
                }

                selection = JsonSerializer.Serialize(lists);
                // The comparison is exact and case-sensitive, so any other value, including
                // "Alphabetical", becomes release-date.
                collectionOrder = request.CollectionOrder == "alphabetical" ? "alphabetical" : "release-date";
                break;
            // The guarded folder case comes before the plain one, so an unnamed folder throws
            // before its references are cleared.
            case "folder" when string.IsNullOrWhiteSpace(displayName):
                throw new ArgumentException("A custom folder needs a name.");
            case "folder":
                itemId = null;
                seriesTmdb = string.Empty;
                seriesImdb = string.Empty;
                tmdb = string.Empty;
                imdb = string.Empty;
                break;
        }

        // Series references are kept only for episodes, and the same rule nulls the season and
        // episode numbers in the record below.
        if (type != "episode")
        {
            seriesTmdb = seriesImdb = string.Empty;
        }

        return new WatchOrderEntryRecord(
            Guid.Empty,
            orderId,
            null,
            0,
            type,
            displayName,
            itemId,
            tmdb,
            imdb,
            seriesTmdb,
            seriesImdb,
            type == "episode" ? request.SeasonNumber : null,
            type == "episode" ? request.EpisodeNumber : null,
            selection,
            collectionOrder,
            DateTime.UtcNow,
            DateTime.UtcNow);
    }

    /// <summary>
    /// An unreadable season selection throws here, while a bad collection selection falls back to
    /// empty text; types other than season, collection and show have no selection text.
    /// </summary>
    public static string SelectionForDisplay(WatchOrderEntryRecord entry)
    {
        if (entry.Type == "season")
        {
            return SeasonSelection.FromJson(entry.SelectionJson).ToDisplayText();
        }

        if (entry.Type == "collection")
        {
            try
            {
                return string.Join(", ", JsonSerializer.Deserialize<string[]>(entry.SelectionJson) ??
                                         Array.Empty<string>());
            }
            catch (JsonException)
            {
                return string.Empty;
            }
        }

        return entry.Type == "show"
            ? NumberSelection.FromJson(entry.SelectionJson, allowSpecial: true).ToDisplayText(true)
            : string.Empty;
    }

    private static NumberSelection ParseSelection(string input, bool allowSpecial)
    {
        if (!NumberSelectionParser.TryParse(input, allowSpecial: allowSpecial, out var selection, out var error))
        {
            throw new ArgumentException(error);
        }

        return selection;
    }

    private static void RequireSeriesPosition(
        string seriesTmdbId,
        string seriesImdbId,
        int? seasonNumber,
        int? episodeNumber)
    {
        // Passing a null item id means only the series TMDb or IMDb id can satisfy the reference
        // check.
        RequireReference(null, seriesTmdbId, seriesImdbId, "An unresolved episode needs a show TMDb or IMDb reference.");
        // Season zero is allowed for specials, but the episode number must be at least 1.
        if (seasonNumber is null or < 0 || episodeNumber is null or <= 0)
        {
            throw new ArgumentException("An unresolved episode needs a season number (zero for specials) and a positive episode number.");
        }
    }

    private static void RequireReference(
        Guid? jellyfinItemId,
        string tmdbId,
        string imdbId,
        string message)
    {
        // Whitespace-only ids count as absent.
        if (jellyfinItemId is null && string.IsNullOrWhiteSpace(tmdbId) && string.IsNullOrWhiteSpace(imdbId))
        {
            throw new ArgumentException(message);
        }
    }

    private static Guid? ParseId(string value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Blank input means no id, but a non-blank value that is not a valid Guid throws, and the
        // message names the field.
        return Guid.TryParse(value, out var parsed) ? parsed : throw new ArgumentException(field + " is invalid.");
    }

    internal static string NormalizeTmdb(string value)
    {
        value = value?.Trim() ?? string.Empty;
        // An empty value is allowed; otherwise only ASCII digits pass, with no length limit, and
        // leading zeros are kept.
        if (value.Length > 0 && !value.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("TMDb ids must be numeric.");
        }

        return value;
    }

    internal static string NormalizeImdb(string value)
    {
        value = value?.Trim() ?? string.Empty;
        if (value.Length <= 0)
        {
            return value;
        }

        // The id needs the tt prefix in either case followed by at least one digit; it is returned
        // lowercased, so " TT0123 " becomes "tt0123".
        if (value.Length <= 2 || !value.StartsWith("tt", StringComparison.OrdinalIgnoreCase) ||
            !value[2..].All(char.IsAsciiDigit))
        {
            throw new ArgumentException("IMDb ids must use the tt1234567 form.");
        }

        return value.ToLowerInvariant();
    }
}
