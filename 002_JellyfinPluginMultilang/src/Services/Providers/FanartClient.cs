/*
 * Checks fanart.tv API keys and downloads a movie's fanart.tv image listing, condensing it into
 * FanartImages. The JSON is parsed once. Each image category goes through Extract, which keeps the
 * most-liked URL per language, then through Simplify, which drops the like counts. Logos merge two
 * categories and prefer the HD ones. Each call gets its HttpClient from the injected factory, and
 * the class keeps no other state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.Multilang.Services.Providers
{
    /// <summary>
    /// Read-only client for fanart.tv movie endpoints used by the multilanguage graphics
    /// provider. Keep this class free of persistence and provider-registration concerns so
    /// additional fanart.tv providers can reuse it without coupling to this plugin's source.
    /// </summary>
    public sealed class FanartClient
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public FanartClient(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Sends one request for a fixed movie id and returns true for any 2xx status; a blank key
        /// returns false without a request. It does not use the retry helper, so a 429 or 5xx gives
        /// false and transport errors surface as exceptions.
        /// </summary>
        public async Task<bool> TestApiKeyAsync(string apiKey, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return false;
            }

            var client = _httpClientFactory.CreateClient();
            var url = "https://webservice.fanart.tv/v3/movies/550?api_key=" + Uri.EscapeDataString(apiKey);
            using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Returns null when either argument is blank or fanart.tv answers 404. Any other
        /// non-success status left after retries is thrown by EnsureSuccessStatusCode. No rate
        /// limiter is passed, so only Retry-After handling paces this call.
        /// </summary>
        public async Task<FanartImages> FetchMovieImagesAsync(string tmdbId, string apiKey, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(tmdbId) || string.IsNullOrWhiteSpace(apiKey))
            {
                return null;
            }

            var client = _httpClientFactory.CreateClient();
            var url = "https://webservice.fanart.tv/v3/movies/" + Uri.EscapeDataString(tmdbId) + "?api_key=" + Uri.EscapeDataString(apiKey);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await ProviderHttp.SendWithRetryAsync(client, request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

            var posters = Simplify(Extract(document.RootElement, "movieposter"));
            var logos = Simplify(Extract(document.RootElement, "hdmovielogo"));
            // A regular logo only fills a language that has no HD logo. Keys ignore case, so "EN"
            // and "en" count as the same language.
            foreach (var regular in Simplify(Extract(document.RootElement, "movielogo")))
            {
                if (!logos.ContainsKey(regular.Key))
                {
                    logos[regular.Key] = regular.Value;
                }
            }

            var banners = Simplify(Extract(document.RootElement, "moviebanner"));
            var thumbs = Simplify(Extract(document.RootElement, "moviethumb"));
            return new FanartImages(posters, logos, banners, thumbs);
        }

        /// <summary>
        /// Builds a case-insensitive map from language to the best image in one array property. A
        /// missing or non-array property gives an empty map, not an error.
        /// </summary>
        private static Dictionary<string, (string Url, int Likes)> Extract(JsonElement root, string property)
        {
            var result = new Dictionary<string, (string Url, int Likes)>(StringComparer.OrdinalIgnoreCase);
            if (!root.TryGetProperty(property, out var items) || items.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (var item in items.EnumerateArray())
            {
                // Malformed entries are skipped one by one, so they never fail the whole listing.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("lang", out var langElement) || langElement.ValueKind != JsonValueKind.String
                    || !item.TryGetProperty("url", out var urlElement) || urlElement.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var language = (langElement.GetString() ?? string.Empty).Trim();
                var url = (urlElement.GetString() ?? string.Empty).Trim();
                // Blank languages, the "00" language and blank URLs are dropped.
                if (language.Length == 0 || language.Equals("00", StringComparison.OrdinalIgnoreCase) || url.Length == 0)
                {
                    continue;
                }

                // The likes value may be a JSON number or a numeric string. If it is absent or
                // unparsable, the Try methods leave 0, so the image ranks lowest.
                var likes = 0;
                if (item.TryGetProperty("likes", out var likesElement))
                {
                    if (likesElement.ValueKind == JsonValueKind.Number)
                    {
                        likesElement.TryGetInt32(out likes);
                    }
                    else if (likesElement.ValueKind == JsonValueKind.String)
                    {
                        int.TryParse(likesElement.GetString(), out likes);
                    }
                }

                // The strict comparison keeps the earlier entry on ties: for "en" entries with
                // likes 3, 5, 5, the first 5 wins.
                if (!result.TryGetValue(language, out var existing) || likes > existing.Likes)
                {
                    result[language] = (url, likes);
                }
            }

            return result;
        }

        private static Dictionary<string, string> Simplify(Dictionary<string, (string Url, int Likes)> images)
            => images.ToDictionary(k => k.Key, v => v.Value.Url, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each map goes from language to one image URL and is empty when the listing has nothing
    /// usable for that category.
    /// </summary>
    public sealed record FanartImages(
        Dictionary<string, string> Posters,
        Dictionary<string, string> Logos,
        Dictionary<string, string> Banners,
        Dictionary<string, string> Thumbs);
}
