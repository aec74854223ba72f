/*
 * Starts a background warm-up of a user's movie and TV libraries when that user is active again
 * after an idle gap. ObserveUserActivity records each user's last-seen time and launches
 * PrecacheAsync without awaiting it, but only when the user was idle for at least 30 minutes and
 * has no run already in flight. PrecacheAsync reads the user's views from the local server, keeps
 * the movie and tvshows libraries allowed by the flags, and sends one Multilang/ItemsProxy request
 * per library for the first 100 items, with precache=true. _lastSeen and _pendingUsers are shared
 * across threads and guarded by _lock.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Multilang.Services;

public sealed class ItemsProxyPrecacheService
{
    private static readonly TimeSpan IdleThreshold = TimeSpan.FromMinutes(30);
    private readonly IServerApplicationHost _applicationHost;
    private readonly IConfigurationManager _configurationManager;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ItemsProxyPrecacheService> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Last observed activity per user id, compared by ordinal. Each enabled call updates it, so
    /// the idle gap is always measured from the most recent call.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Users whose run is in flight. PrecacheAsync removes the entry in its finally block, so a
    /// failed run does not block later ones.
    /// </summary>
    private readonly HashSet<string> _pendingUsers = new(StringComparer.Ordinal);

    public ItemsProxyPrecacheService(
        IServerApplicationHost applicationHost,
        IConfigurationManager configurationManager,
        IHttpClientFactory httpClientFactory,
        ILogger<ItemsProxyPrecacheService> logger)
    {
        _applicationHost = applicationHost;
        _configurationManager = configurationManager;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public void ObserveUserActivity(
        string userId,
        string token,
        string clientLocale,
        bool precacheMovieLibraries,
        bool precacheTvShowLibraries)
    {
        // With both flags off, the call returns before touching _lastSeen, so such calls neither
        // start a run nor extend the idle window.
        if (!precacheMovieLibraries && !precacheTvShowLibraries)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        lock (_lock)
        {
            // Example: activity at minute 0, then again at minute 20. That is under 30 minutes, so
            // no run starts. The timestamp moves to 20, so a call at minute 45 is also skipped.
            var seenRecently = _lastSeen.TryGetValue(userId, out var previous) &&
                               now - previous < IdleThreshold;
            _lastSeen[userId] = now;
            // Add returns false when a run for this user is already pending, which stops two runs
            // from overlapping.
            if (seenRecently || !_pendingUsers.Add(userId))
            {
                return;
            }
        }

        // The task is discarded. Errors from the HTTP calls are caught and logged inside
        // PrecacheAsync, so the log is the only place a failure shows up.
        _ = PrecacheAsync(
            userId,
            token,
            clientLocale,
            precacheMovieLibraries,
            precacheTvShowLibraries);
    }

    /// <summary>
    /// Builds a loopback URL on the internal HTTP port. The forced trailing slash makes relative
    /// paths such as "Users/..." append to the base instead of replacing its last segment.
    /// </summary>
    public Uri LocalApiUri
    {
        get
        {
            var port = _configurationManager.GetNetworkConfiguration().InternalHttpPort;
            var baseUrl = _applicationHost.GetLocalApiUrl("127.0.0.1", "http", port).TrimEnd('/');
            return new Uri(baseUrl + "/");
        }
    }

    private async Task PrecacheAsync(
        string userId,
        string token,
        string clientLocale,
        bool precacheMovieLibraries,
        bool precacheTvShowLibraries)
    {
        try
        {
            var viewsJson = await GetJsonAsync(new Uri(LocalApiUri, $"Users/{userId}/Views"), token).ConfigureAwait(false);
            // A response without Items gives an empty array, so no library requests are sent.
            var views = viewsJson["Items"]?.AsArray() ?? new JsonArray();
            var targets = views.Select(view => new
                {
                    Id = view?["Id"]?.GetValue<string>() ?? string.Empty,
                    CollectionType = view?["CollectionType"]?.GetValue<string>() ?? string.Empty
                })
                .Where(view => !string.IsNullOrWhiteSpace(view.Id))
                .Where(view =>
                    (precacheMovieLibraries && view.CollectionType.Equals("movies", StringComparison.OrdinalIgnoreCase)) ||
                    (precacheTvShowLibraries && view.CollectionType.Equals("tvshows", StringComparison.OrdinalIgnoreCase)))
                .ToArray();

            foreach (var target in targets)
            {
                // Only movies and tvshows views pass the filter above, so anything that is not
                // movies is a TV library and maps to Series.
                var includeItemType = target.CollectionType.Equals("movies", StringComparison.OrdinalIgnoreCase)
                    ? "Movie"
                    : "Series";
                // The upstream route is built as a server-relative path with its query. It is then
                // escaped as a single value inside the proxy's url parameter.
                var upstream = $"/Users/{userId}/Items?ParentId={Uri.EscapeDataString(target.Id)}&IncludeItemTypes={includeItemType}&Recursive=true&SortBy=SortName&SortOrder=Ascending&StartIndex=0&Limit=100";
                var proxy = $"Multilang/ItemsProxy?url={Uri.EscapeDataString(upstream)}&precache=true";
                if (!string.IsNullOrWhiteSpace(clientLocale))
                {
                    proxy += $"&mlLocale={Uri.EscapeDataString(clientLocale)}";
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(LocalApiUri, proxy));
                AddTokenHeaders(request, token);
                var client = _httpClientFactory.CreateClient("Multilang.Jellyfin");
                using var response = await client.SendAsync(request).ConfigureAwait(false);
                // A non-success status is logged and the loop moves on to the next library. A
                // thrown exception, for example from the views call, ends the whole run.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning(
                        "Multilang pre-cache failed user={UserId} library={LibraryId} status={StatusCode}",
                        userId,
                        target.Id,
                        (int)response.StatusCode);
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Multilang pre-cache failed for user={UserId}", userId);
        }
        finally
        {
            lock (_lock)
            {
                _pendingUsers.Remove(userId);
            }
        }
    }

    /// <summary>
    /// Throws on a non-success status. It also throws when the body parses to JSON null or to a
    /// value that is not an object, because AsObject rejects non-objects.
    /// </summary>
    private async Task<JsonObject> GetJsonAsync(Uri uri, string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        AddTokenHeaders(request, token);
        var client = _httpClientFactory.CreateClient("Multilang.Jellyfin");
        using var response = await client.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))?.AsObject() ??
               throw new InvalidOperationException("Jellyfin views response was not a JSON object.");
    }

    /// <summary>
    /// Sends the same token in three header forms. TryAddWithoutValidation lets the Authorization
    /// value in the MediaBrowser scheme through without header-format checks.
    /// </summary>
    private static void AddTokenHeaders(HttpRequestMessage request, string token)
    {
        request.Headers.TryAddWithoutValidation("Authorization", $"MediaBrowser Token=\"{token}\"");
        request.Headers.TryAddWithoutValidation("X-Emby-Token", token);
        request.Headers.TryAddWithoutValidation("X-MediaBrowser-Token", token);
    }
}
