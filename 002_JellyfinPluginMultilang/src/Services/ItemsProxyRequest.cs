/*
 * Checks a client-supplied URL for the items proxy and turns it into an upstream request, local
 * browse controls, and a cache key. Build resolves the URL against the current request's scheme,
 * host and path base. It rejects anything that leaves that origin or falls outside a fixed set of
 * item, genre and show routes, and forces the user segment to the caller's userId. It then decides
 * whether sorting, paging, name prefix and tmdb genre filtering happen locally or upstream. The
 * query is rebuilt without proxy-only keys, with userId appended and keys sorted, so equivalent
 * URLs give the same "userId|relativeUrl" key.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Jellyfin.Plugin.Multilang.Services;

/// <summary>
/// CacheKey is NormalizedUrlForCache prefixed with the user id and "|". The relative URL includes
/// the path base.
/// </summary>
public sealed record ItemsProxyRequest(
    Uri Upstream,
    ItemsProxyControls Controls,
    string CacheKey,
    string NormalizedUrlForCache,
    bool IsGenresRequest,
    string GenreMedia);

public static class ItemsProxyRequestBuilder
{
    private const string BrowseFields =
        "PrimaryImageAspectRatio,MediaSourceCount,SortName,Overview,Genres,GenreItems";

    public static ItemsProxyRequest? Build(
        HttpRequest request,
        string rawUrl,
        string userId,
        bool multilangEnabled)
    {
        // The trailing slash makes a relative rawUrl resolve under the path base rather than
        // beside it.
        var baseUri = new Uri($"{request.Scheme}://{request.Host}{request.PathBase}/");
        if (rawUrl.Contains('\\') ||
            !Uri.TryCreate(baseUri, rawUrl, out var parsed) ||
            parsed.Scheme != baseUri.Scheme ||
            parsed.Authority != baseUri.Authority ||
            parsed.UserInfo.Length > 0 ||
            parsed.Fragment.Length > 0)
        {
            return null;
        }

        var pathBase = request.PathBase.Value ?? string.Empty;
        // Example with path base "/jf": "/jf/Items" passes, while "/jfx/Items" fails because the
        // base must be followed by "/".
        if (!parsed.AbsolutePath.StartsWith(pathBase + "/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var path = parsed.AbsolutePath[pathBase.Length..];
        if (!IsSupportedRoute(path))
        {
            return null;
        }

        var normalizedPath = NormalizeUpstreamPath(path, userId);
        var builder = new UriBuilder(parsed)
        {
            Path = pathBase + normalizedPath
        };
        // The query comes from the upstream URL, but mlLocale comes from the proxy request's own
        // query string. The final true marks these controls as handled locally.
        var originalQuery = QueryHelpers.ParseQuery(builder.Query);
        var originalControls = new ItemsProxyControls(
            GetQueryString(originalQuery, "SortBy"),
            GetQueryString(originalQuery, "SortOrder"),
            GetQueryString(originalQuery, "NameStartsWith"),
            GetQueryInt(originalQuery, "StartIndex"),
            GetQueryInt(originalQuery, "Limit"),
            request.Query.TryGetValue("mlLocale", out var locale)
                ? locale.ToString()
                : string.Empty,
            GetQueryString(originalQuery, "GenreIds"),
            true);
        // A genre filter counts as local only when multilang is on and GenreIds holds at least one
        // valid "tmdb-<int>" entry.
        var hasLocalGenreFilter = multilangEnabled && ParseLocalGenreIds(originalControls.GenreIds).Length > 0;
        var useLocalControls = multilangEnabled && ShouldUseLocalControls(
            normalizedPath,
            originalQuery,
            hasLocalGenreFilter);

        if (useLocalControls)
        {
            // Example: client Fields "Genres,People" merges with BrowseFields. Duplicates are
            // dropped case-insensitively and the result is sorted, so field order never changes
            // the cache key.
            originalQuery["Fields"] = string.Join(
                ',',
                $"{BrowseFields},{GetQueryString(originalQuery, "Fields")}"
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(field => field, StringComparer.OrdinalIgnoreCase));
        }

        // When controls stay upstream, sort, prefix and paging are blanked and zeroed and the flag
        // is false. Locale and genre ids are still carried through.
        var controls = useLocalControls
            ? originalControls
            : new ItemsProxyControls(
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                0,
                originalControls.ClientLocale,
                originalControls.GenreIds,
                false);
        // Multi-valued keys are flattened into one pair per value, and null values become empty
        // strings.
        var upstreamQuery = originalQuery
            .Where(kv => !IsLocalProxyQuery(kv.Key, hasLocalGenreFilter, useLocalControls))
            .SelectMany(kv => kv.Value.Select(v => KeyValuePair.Create(kv.Key, v ?? string.Empty)))
            .ToList();
        // Any client-supplied userId was filtered out above, so the upstream query always carries
        // exactly the caller's id.
        upstreamQuery.Add(KeyValuePair.Create("userId", userId));

        // Sorts by key case-insensitively. OrderBy is stable, so repeated values of one key keep
        // their original order.
        var query = QueryHelpers.AddQueryString(
                string.Empty,
                upstreamQuery.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            .TrimStart('?');
        builder.Query = query;
        var relativeUrl = builder.Path + (query.Length > 0 ? "?" + query : string.Empty);
        return new ItemsProxyRequest(
            builder.Uri,
            controls,
            $"{userId}|{relativeUrl}",
            relativeUrl,
            IsGenresPath(normalizedPath),
            GenreMediaFromQuery(originalQuery));
    }

    /// <summary>
    /// Only "tmdb-" entries survive; every other entry becomes empty and fails TryParse. Example:
    /// "tmdb-28, abc, TMDB-28, tmdb-x" gives [28].
    /// </summary>
    public static int[] ParseLocalGenreIds(string raw)
    {
        return (raw ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => value.StartsWith("tmdb-", StringComparison.OrdinalIgnoreCase)
                ? value[5..]
                : string.Empty)
            .Where(value => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))
            .Select(value => int.Parse(value, System.Globalization.CultureInfo.InvariantCulture))
            .Distinct()
            .ToArray();
    }

    private static bool IsSupportedRoute(string path)
    {
        // A leading "users/{guid}" is dropped only when at least one more segment follows. A bare
        // "users/{guid}" therefore fails the match below.
        var segments = path.ToLowerInvariant().Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length >= 3 && segments[0] == "users" &&
            Guid.TryParse(segments[1], out _))
        {
            segments = segments[2..];
        }

        // Segments are already lowercased, so matching is case-insensitive. Fixed names such as
        // "latest" match before the items/{id} arm, which requires a GUID.
        return segments switch
        {
            ["items"] or ["genres"] => true,
            ["items", "latest"] or ["items", "resume"] or ["items", "nextup"] => true,
            ["items" or "genres", var id] => Guid.TryParse(id, out _),
            ["shows", "nextup"] => true,
            ["shows", var showId, "seasons" or "episodes"] => Guid.TryParse(showId, out _),
            _ => false
        };
    }

    private static bool ShouldUseLocalControls(
        string normalizedPath,
        IReadOnlyDictionary<string, Microsoft.Extensions.Primitives.StringValues> query,
        bool hasGenreFilter)
    {
        // A name prefix or a local genre filter always forces local controls, whatever the route.
        if (hasGenreFilter || !string.IsNullOrWhiteSpace(GetQueryString(query, "NameStartsWith")))
        {
            return true;
        }

        var segments = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant()).ToArray();
        // Otherwise controls are local only when the path ends in "items". Example:
        // /Users/{id}/Items gives true, while /Users/{id}/Items/Latest gives false.
        return Array.LastIndexOf(segments, "items") == segments.Length - 1;
    }

    private static bool IsGenresPath(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return segments.Length > 0 &&
               segments[^1].Equals("Genres", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns "tv" when IncludeItemTypes contains Series, Season or Episode. In every other case,
    /// including when the parameter is absent, it returns "movie".
    /// </summary>
    private static string GenreMediaFromQuery(
        IReadOnlyDictionary<string, Microsoft.Extensions.Primitives.StringValues> query)
    {
        var types = GetQueryString(query, "IncludeItemTypes")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return types.Any(t =>
                t.Equals("Series", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("Season", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("Episode", StringComparison.OrdinalIgnoreCase))
            ? "tv"
            : "movie";
    }

    private static bool IsLocalProxyQuery(
        string key,
        bool hasGenreFilter,
        bool useLocalControls)
    {
        // token, api_key, mlLocale and userId are always stripped. The browse controls are
        // stripped only when handled locally, and GenreIds and EnableTotalRecordCount only when
        // the genre filter is local.
        return key.Equals("token", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("api_key", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("mlLocale", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("userId", StringComparison.OrdinalIgnoreCase) ||
               (useLocalControls && (
                   key.Equals("SortBy", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("SortOrder", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("StartIndex", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("Limit", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("NameStartsWith", StringComparison.OrdinalIgnoreCase))) ||
               (hasGenreFilter && (
                   key.Equals("GenreIds", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("EnableTotalRecordCount", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Whatever GUID the client put after Users is replaced with userId. A path starting with Items
    /// is moved under /Users/{userId}, and any other path is returned as is. Rejoining drops empty
    /// segments, so "//" collapses.
    /// </summary>
    private static string NormalizeUpstreamPath(string path, string userId)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (segments.Count >= 2 &&
            string.Equals(segments[0], "Users", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(segments[1], out _))
        {
            segments[1] = userId;
            return "/" + string.Join('/', segments);
        }

        if (segments.Count > 0 &&
            string.Equals(segments[0], "Items", StringComparison.OrdinalIgnoreCase))
        {
            return "/Users/" + userId + "/" + string.Join('/', segments);
        }

        return path;
    }

    private static string GetQueryString(
        IReadOnlyDictionary<string, Microsoft.Extensions.Primitives.StringValues> query,
        string key)
    {
        // When a key repeats, StringValues.ToString joins its values with commas.
        return query.TryGetValue(key, out var value) ? value.ToString() : string.Empty;
    }

    private static int GetQueryInt(
        IReadOnlyDictionary<string, Microsoft.Extensions.Primitives.StringValues> query,
        string key)
    {
        // A missing or non-numeric value yields 0.
        return int.TryParse(
            GetQueryString(query, key),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : 0;
    }
}
