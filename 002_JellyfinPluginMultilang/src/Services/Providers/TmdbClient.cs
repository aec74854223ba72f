/*
 * Fetches localized metadata and per-language image URLs for one item from the TMDb v3 REST API
 * and turns the JSON into records. Both public fetch methods follow the same flow: require a
 * non-blank API key, build a resource path from the item's kind and IDs, send the request through
 * ProviderHttp.SendWithRetryAsync with the caller's rate limiter, map a 404 to null, throw on any
 * other non-success status, then parse the body with JsonDocument. The private extract helpers
 * turn absent fields, or fields of an unexpected JSON type, into empty strings, arrays or
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.Multilang.Services.Refresh;

namespace Jellyfin.Plugin.Multilang.Services.Providers;

/// <summary>
/// Holds only the HTTP client factory and creates a client per call, so calls share no mutable
/// state.
/// </summary>
public sealed class TmdbClient
{
    private readonly IHttpClientFactory _httpClientFactory;

    public TmdbClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Passes the language to TMDb so text fields come back localized. Returns null on 404, and
    /// EnsureSuccessStatusCode throws HttpRequestException for other failures.
    /// </summary>
    public async Task<TmdbMetadata?> FetchMetadataAsync(RefreshItemInfo item, string language, string apiKey, FetchRateLimiter rateLimiter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("TMDb API key is required.");
        }

        var client = _httpClientFactory.CreateClient();
        var path = BuildPath(item);
        var url = $"https://api.themoviedb.org/3/{path}?api_key={Uri.EscapeDataString(apiKey)}&language={Uri.EscapeDataString(language)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await ProviderHttp.SendWithRetryAsync(client, request, cancellationToken, rateLimiter).ConfigureAwait(false);
        // This check must come before EnsureSuccessStatusCode, or a missing item would throw
        // instead of returning null.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // The document is disposed when the method exits, so every value is copied out into
        // strings and arrays before returning; no JsonElement escapes.
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

        return new TmdbMetadata(
            Title: ExtractTitle(document.RootElement, item.Kind),
            Overview: ExtractString(document.RootElement, "overview"),
            Tagline: ExtractString(document.RootElement, "tagline"),
            OriginalTitle: ExtractOriginalTitle(document.RootElement, item.Kind),
            OriginalLanguage: ExtractString(document.RootElement, "original_language"),
            OriginCountries: ExtractStringArray(document.RootElement, "origin_country"),
            ProductionCountries: ExtractIsoFromObjectArray(document.RootElement, "production_countries", "iso_3166_1"),
            SpokenLanguages: ExtractIsoFromObjectArray(document.RootElement, "spoken_languages", "iso_639_1"),
            Genres: ExtractGenres(document.RootElement));
    }

    /// <summary>
    /// Takes no language: the images endpoint is queried without one, and ExtractImageUrls then
    /// groups the results by each image's own language code.
    /// </summary>
    public async Task<TmdbImages?> FetchImagesAsync(RefreshItemInfo item, string apiKey, FetchRateLimiter rateLimiter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("TMDb API key is required.");
        }

        // Episodes skip the request entirely and get three empty dictionaries rather than null,
        // which stays reserved for a 404.
        if (string.Equals(item.Kind, "tvepisode", StringComparison.Ordinal))
        {
            return new TmdbImages(new(), new(), new());
        }

        var client = _httpClientFactory.CreateClient();
        var path = BuildPath(item);
        var url = $"https://api.themoviedb.org/3/{path}/images?api_key={Uri.EscapeDataString(apiKey)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await ProviderHttp.SendWithRetryAsync(client, request, cancellationToken, rateLimiter).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        return new TmdbImages(
            ExtractImageUrls(document.RootElement, "posters"),
            ExtractImageUrls(document.RootElement, "logos"),
            ExtractImageUrls(document.RootElement, "backdrops"));
    }

    /// <summary>
    /// Seasons and episodes are nested under their series' TmdbId; any other kind string, such as
    /// "movie", "tv" or "collection", is used directly as the path segment. For example, tvepisode
    /// with TmdbId 1399, season 1, episode 2 gives tv/1399/season/1/episode/2. Kind matching is
    /// exact and case-sensitive.
    /// </summary>
    private static string BuildPath(RefreshItemInfo item)
    {
        return item.Kind switch
        {
            "tvseason" => $"tv/{item.TmdbId}/season/{item.SeasonNumber}",
            "tvepisode" => $"tv/{item.TmdbId}/season/{item.SeasonNumber}/episode/{item.EpisodeNumber}",
            _ => $"{item.Kind}/{item.TmdbId}"
        };
    }

    private static string ExtractTitle(JsonElement root, string kind)
    {
        // For these kinds the code reads the title from "name"; for movies and any other kind it
        // reads "title".
        if (kind == "tv" || kind == "collection" || kind == "tvseason" || kind == "tvepisode")
        {
            return ExtractString(root, "name");
        }
        return ExtractString(root, "title");
    }

    /// <summary>
    /// Collections fall back to the localized "name" when "original_name" is blank. Seasons and
    /// episodes use the localized "name" as their original title, and unrecognized kinds are read
    /// like movies.
    /// </summary>
    private static string ExtractOriginalTitle(JsonElement root, string kind)
    {
        switch (kind)
        {
            case "tv":
                return ExtractString(root, "original_name");
            case "movie":
                return ExtractString(root, "original_title");
            case "collection":
                return FirstNonEmpty(ExtractString(root, "original_name"), ExtractString(root, "name"));
            case "tvseason":
            case "tvepisode":
                return ExtractString(root, "name");
            default:
                return ExtractString(root, "original_title");
        }
    }

    /// <summary>
    /// A missing property, a JSON null or a non-string value all yield an empty string, so callers
    /// never receive null.
    /// </summary>
    private static string ExtractString(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }
        return element.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Drops non-string and blank entries and removes case-insensitive duplicates, keeping the
    /// first occurrence in order. For example, ["US","us",""] becomes ["US"].
    /// </summary>
    private static string[] ExtractStringArray(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        return element.EnumerateArray()
            .Where(el => el.ValueKind == JsonValueKind.String)
            .Select(el => el.GetString() ?? string.Empty)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Pulls one ISO code out of each object in the array. For example,
    /// [{"iso_3166_1":"US"},{"iso_3166_1":"GB"}] becomes ["US","GB"]. Objects without the code map
    /// to empty strings, which the following filter removes.
    /// </summary>
    private static string[] ExtractIsoFromObjectArray(JsonElement root, string property, string isoProperty)
    {
        if (!root.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        return element.EnumerateArray()
            .Where(el => el.ValueKind == JsonValueKind.Object)
            .Select(el =>
            {
                if (!el.TryGetProperty(isoProperty, out var iso) || iso.ValueKind != JsonValueKind.String)
                {
                    return string.Empty;
                }
                return iso.GetString() ?? string.Empty;
            })
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Keeps only object entries with a numeric id, then requires a positive id and a non-blank
    /// name. When ids repeat, the first genre with that id wins.
    /// </summary>
    private static TmdbGenre[] ExtractGenres(JsonElement root)
    {
        if (!root.TryGetProperty("genres", out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<TmdbGenre>();
        }
        return element.EnumerateArray()
            .Where(el => el.ValueKind == JsonValueKind.Object && el.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
            .Select(el =>
            {
                var id = el.GetProperty("id").GetInt32();
                var name = el.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String ? (nameEl.GetString() ?? string.Empty) : string.Empty;
                return new TmdbGenre(id, name);
            })
            .Where(g => g.Id > 0 && !string.IsNullOrWhiteSpace(g.Name))
            .GroupBy(g => g.Id)
            .Select(g => g.First())
            .ToArray();
    }

    /// <summary>
    /// Maps a language code to the full-size URL of the first image in response order for that
    /// language. Images with no language code are skipped. Keys compare case-insensitively, so "EN"
    /// and "en" count as one language.
    /// </summary>
    private static Dictionary<string, string> ExtractImageUrls(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var images) || images.ValueKind != JsonValueKind.Array)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in images.EnumerateArray())
        {
            if (image.ValueKind != JsonValueKind.Object || !image.TryGetProperty("file_path", out var pathElement) || pathElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var filePath = pathElement.GetString();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                continue;
            }
            var language = image.TryGetProperty("iso_639_1", out var langElement) && langElement.ValueKind == JsonValueKind.String ? (langElement.GetString() ?? string.Empty) : string.Empty;
            // The ContainsKey check is what keeps the first image per language; without it, later
            // images would overwrite earlier ones.
            if (string.IsNullOrWhiteSpace(language) || result.ContainsKey(language))
            {
                continue;
            }
            // The "original" size segment requests the unscaled file; filePath is appended as
            // returned.
            result[language] = "https://image.tmdb.org/t/p/original" + filePath;
        }
        return result;
    }

    /// <summary>
    /// Returns the first non-blank argument, or an empty string if every argument is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
    }
}

public sealed record TmdbMetadata(string Title, string Overview, string Tagline, string OriginalTitle, string OriginalLanguage, string[] OriginCountries, string[] ProductionCountries, string[] SpokenLanguages, TmdbGenre[] Genres)
{
    /// <summary>
    /// Computed once when the record is constructed, listing ids in the same order as Genres.
    /// </summary>
    public int[] GenreIds { get; } = Genres.Select(g => g.Id).Distinct().ToArray();
}

public sealed record TmdbGenre(int Id, string Name);

/// <summary>
/// Each dictionary maps a language code to one image URL, as built by ExtractImageUrls.
/// </summary>
public sealed record TmdbImages(Dictionary<string, string> Posters, Dictionary<string, string> Logos, Dictionary<string, string> Backdrops);
