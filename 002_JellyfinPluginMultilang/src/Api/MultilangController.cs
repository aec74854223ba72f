/*
 * Serves the plugin's HTTP API under the "Multilang" route: embedded scripts, styles and pages,
 * stored image assets, per-user category rules, admin configuration, backup export and import,
 * diagnostics, and an items proxy. Most endpoints first resolve the caller through GetUserIdAsync,
 * which tries the authorization context and then a session lookup by token, and then check admin
 * rights or item visibility. ItemsProxy forwards a Jellyfin items URL to the local API with the
 * caller's token and lets concurrent identical fetches share one upstream call. It rewrites the
 * JSON with the user's rules and caches the raw upstream body. Rule, configuration, import and
 * reset changes clear the proxy cache for one user or for everyone, and export, import and reset
 * run inside a store maintenance scope.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Globalization;
using Jellyfin.Plugin.Multilang.Configuration;
using Jellyfin.Plugin.Multilang.Data;
using Jellyfin.Plugin.Multilang.Rules;
using Jellyfin.Plugin.Multilang.Services;
using Jellyfin.Plugin.Multilang.Services.Refresh;
using Jellyfin.Plugin.Multilang.Services.Providers;
using Jellyfin.Plugin.Multilang.Services.Backup;
using Jellyfin.Plugin.Multilang.Services.Assets;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Entities;
using Jellyfin.Data;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using Jellyfin.Database.Implementations.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.Multilang.Api;

/// <summary>
/// [ApiController] makes ASP.NET Core answer with an automatic 400 when a [FromBody] model fails to
/// bind, before the action body runs.
/// </summary>
[ApiController]
[Route("Multilang")]
public sealed class MultilangController : ControllerBase
{
    /// <summary>
    /// Backing store used here for user rules, item facts, translations, assets, genre names and
    /// asset references, and for the maintenance scope that export, import and reset hold.
    /// </summary>
    private readonly TranslationStore _store;
    private readonly ISessionManager _sessionManager;
    private readonly IAuthorizationContext _authorizationContext;
    private readonly ILibraryManager _libraryManager;
    private readonly IUserManager _userManager;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IApplicationPaths _appPaths;
    private readonly ILocalizationManager _localizationManager;
    /// <summary>
    /// Supplies the provider list returned by Providers and is passed to
    /// AdminConfigDto.ToConfiguration when the admin configuration is saved.
    /// </summary>
    private readonly ProviderCatalog _providerCatalog;
    private readonly SortArticleCatalog _articleCatalog;
    private readonly RefreshService _refreshService;
    private readonly FanartClient _fanartClient;
    /// <summary>
    /// Holds raw upstream bodies keyed by proxy cache key, tracks a per-user policy generation, and
    /// keeps the request log read by ItemsProxyRequests.
    /// </summary>
    private readonly ItemsProxyCache _itemsProxyCache;
    /// <summary>
    /// Lets callers with the same coalescing key share one in-flight upstream fetch; the result
    /// reports whether this caller joined an existing fetch.
    /// </summary>
    private readonly ItemsProxyRequestCoalescer _itemsProxyRequestCoalescer;
    /// <summary>
    /// Receives user activity from real Browse requests and provides LocalApiUri, the base address
    /// for every upstream proxy call.
    /// </summary>
    private readonly ItemsProxyPrecacheService _itemsProxyPrecacheService;
    /// <summary>
    /// Rewrites items JSON according to user rules, answers genre requests locally when it can, and
    /// exposes the resolution helpers used by the debug endpoints.
    /// </summary>
    private readonly ItemsProxyTransformer _itemsProxyTransformer;
    private readonly AssetStorageService _assetStorage;
    private readonly MultilangBackupService _backupService;

    /// <summary>
    /// Every dependency comes from dependency injection and is stored unchanged; nothing is checked
    /// here.
    /// </summary>
    public MultilangController(
        TranslationStore store,
        ISessionManager sessionManager,
        IAuthorizationContext authorizationContext,
        ILibraryManager libraryManager,
        IUserManager userManager,
        IHttpClientFactory httpClientFactory,
        IApplicationPaths appPaths,
        ILocalizationManager localizationManager,
        ProviderCatalog providerCatalog,
        SortArticleCatalog articleCatalog,
        RefreshService refreshService,
        FanartClient fanartClient,
        ItemsProxyCache itemsProxyCache,
        ItemsProxyRequestCoalescer itemsProxyRequestCoalescer,
        ItemsProxyPrecacheService itemsProxyPrecacheService,
        ItemsProxyTransformer itemsProxyTransformer,
        AssetStorageService assetStorage,
        MultilangBackupService backupService)
    {
        _store = store;
        _sessionManager = sessionManager;
        _authorizationContext = authorizationContext;
        _libraryManager = libraryManager;
        _userManager = userManager;
        _httpClientFactory = httpClientFactory;
        _appPaths = appPaths;
        _localizationManager = localizationManager;
        _providerCatalog = providerCatalog;
        _articleCatalog = articleCatalog;
        _refreshService = refreshService;
        _fanartClient = fanartClient;
        _itemsProxyCache = itemsProxyCache;
        _itemsProxyRequestCoalescer = itemsProxyRequestCoalescer;
        _itemsProxyPrecacheService = itemsProxyPrecacheService;
        _itemsProxyTransformer = itemsProxyTransformer;
        _assetStorage = assetStorage;
        _backupService = backupService;
    }

    /// <summary>
    /// Needs no authentication; ServeEmbedded returns 404 when the resource is not embedded and
    /// sets no-cache otherwise.
    /// </summary>
    [HttpGet("inject.js")]
    public IActionResult InjectJs()
    {
        // Serve a version-specific URL from the client page; keep the browser from
        // retaining a long-lived unversioned asset across plugin updates.
        return ServeEmbedded("Jellyfin.Plugin.Multilang.inject.js", "application/javascript");
    }

    /// <summary>Small browser polyfills shared by the settings page and DB tab.</summary>
    [HttpGet("shared.js")]
    public IActionResult SharedJs()
    {
        return ServeEmbedded("Jellyfin.Plugin.Multilang.Configuration.shared.js", "application/javascript");
    }

    /// <summary>Shared modal styling used by the plugin settings/admin pages.</summary>
    [HttpGet("shared.css")]
    public IActionResult SharedCss()
    {
        return ServeEmbedded("Jellyfin.Plugin.Multilang.Configuration.shared.css", "text/css");
    }

    /// <summary>
    /// The first path segment must be the item's GUID. The checks short-circuit in order: parse the
    /// GUID, confirm the caller can see the item, confirm the store references exactly
    /// "/Multilang/Assets/" + path for that item, then map the path to a local file. Each failing
    /// check gives the same 404, so the response does not reveal which step failed.
    /// </summary>
    [HttpGet("Assets/{**path}")]
    public async Task<IActionResult> Asset(string path)
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        // Split always yields at least one element, so segments[0] exists even for an empty path;
        // a non-GUID first segment fails the TryParse below.
        var segments = path.Split('/');
        if (!Guid.TryParse(segments[0], out var itemId) ||
            !CanAccessItem(itemId, userId) ||
            !_store.IsAssetReferenced(itemId.ToString("N"), "/Multilang/Assets/" + path) ||
            !_assetStorage.TryResolveLocalAsset(path, out var filePath, out var mime))
        {
            return NotFound();
        }

        // 'no-cache' lets clients revalidate instead of reusing an entry from a shared HTTP cache.
        Response.Headers.CacheControl = "private, no-cache";
        // Sends the file from disk with the MIME type the asset storage resolved for it.
        return PhysicalFile(filePath, mime);
    }

    [HttpGet("Providers")]
    public IActionResult Providers()
    {
        // No authentication is required; the catalog's provider list is serialized as it stands.
        return Ok(_providerCatalog.Providers);
    }

    [HttpGet("ArticleBuiltins")]
    public IActionResult ArticleBuiltins()
    {
        // Built-ins are sorted case-insensitively by key before they are copied into the
        // dictionary that is serialized. ToDictionary uses the default, case-sensitive comparer,
        // so keys that differ only in case stay separate.
        var builtins = _articleCatalog.GetBuiltIns()
            .OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(k => k.Key, v => v.Value);
        return Ok(builtins);
    }

    /// <summary>
    /// Exposes Jellyfin's canonical culture list so the admin page cannot drift from
    /// the server's CultureInfo support when the host is upgraded.
    /// </summary>
    [HttpGet("MetadataLanguages")]
    public IActionResult MetadataLanguages()
    {
        // Cultures with a blank Name are dropped, which removes the invariant culture. Each entry
        // pairs the two-letter ISO name with the display name; cultures that share a two-letter
        // name are not merged.
        var cultures = _localizationManager.GetCultures()
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(c => new { tag = c.TwoLetterISOLanguageName, label = c.DisplayName });
        return Ok(cultures);
    }

    [HttpGet("AdminConfig")]
    public async Task<IActionResult> AdminConfig()
    {
        // Non-admins and unauthenticated callers both get 401 with AdminRequired.
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        // If the plugin instance is not available, a fresh default configuration is reported
        // instead of failing.
        var cfg = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        return Ok(AdminConfigDto.FromConfiguration(cfg));
    }

    [HttpPost("AdminConfig")]
    public async Task<IActionResult> SaveAdminConfig([FromBody] AdminConfigDto request)
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        var plugin = Plugin.Instance;
        if (plugin == null)
        {
            return StatusCode(500, new { error = "PluginUnavailable" });
        }

        // The old configuration is captured before UpdateConfiguration so that
        // AdminConfigAffectsCachedItems compares old values with new ones.
        var previous = plugin.Configuration;
        var next = request.ToConfiguration(_providerCatalog);
        plugin.UpdateConfiguration(next);

        // Response/file shaping changes are reflected immediately. API providers keep their
        // per-request rate gates and cache while an operator is tuning settings.
        if (AdminConfigAffectsCachedItems(previous, next))
        {
            // Clearing the cache only when display-affecting settings change keeps cached
            // responses after edits to other fields, such as cache sizing.
            _itemsProxyCache.ClearAll();
        }
        return Ok(AdminConfigDto.FromConfiguration(next));
    }

    /// <summary>
    /// Returns true when the language set, asset storage mode, article-ignoring flag, title
    /// fallback language or article entries differ. Languages are compared without regard to order
    /// or case, so ["en","DE"] and ["de","en"] count as unchanged.
    /// </summary>
    private static bool AdminConfigAffectsCachedItems(PluginConfiguration previous, PluginConfiguration next)
    {
        return !StringArrayEquals(previous.Languages, next.Languages, StringComparer.OrdinalIgnoreCase) ||
            !string.Equals(previous.AssetStorageMode, next.AssetStorageMode, StringComparison.OrdinalIgnoreCase) ||
            previous.IgnoreArticlesWhenSorting != next.IgnoreArticlesWhenSorting ||
            !string.Equals(previous.JellyfinTitleLanguageFallback, next.JellyfinTitleLanguageFallback, StringComparison.OrdinalIgnoreCase) ||
            !ArticleEntriesEqual(previous.ArticleEntries, next.ArticleEntries);
    }

    private static bool StringArrayEquals(string[] previous, string[] next, StringComparer comparer)
    {
        // Both arrays are sorted with the same comparer and compared element by element, so
        // duplicates matter: ["en","en"] versus ["en"] counts as a change.
        return previous.OrderBy(v => v, comparer).SequenceEqual(next.OrderBy(v => v, comparer), comparer);
    }

    /// <summary>
    /// Order-insensitive comparison of article entries: Language is compared ignoring case,
    /// Articles ordinally and AlwaysApply exactly. Sorting both arrays by the same three keys
    /// places matching entries at the same index, so one pass over the indexes is enough.
    /// </summary>
    private static bool ArticleEntriesEqual(SortArticleEntry[] previous, SortArticleEntry[] next)
    {
        var a = previous.OrderBy(e => e.Language, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Articles, StringComparer.Ordinal)
            .ThenBy(e => e.AlwaysApply)
            .ToArray();
        var b = next.OrderBy(e => e.Language, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Articles, StringComparer.Ordinal)
            .ThenBy(e => e.AlwaysApply)
            .ToArray();
        // A different count means an entry was added or removed, so the lists differ without
        // checking contents.
        if (a.Length != b.Length)
        {
            return false;
        }

        for (var i = 0; i < a.Length; i++)
        {
            if (!a[i].Language.Equals(b[i].Language, StringComparison.OrdinalIgnoreCase) ||
                !a[i].Articles.Equals(b[i].Articles, StringComparison.Ordinal) ||
                a[i].AlwaysApply != b[i].AlwaysApply)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the caller's stored rules or, when none exist, a new document with Enabled false.
    /// </summary>
    [HttpGet("UserRules/self")]
    public async Task<IActionResult> GetSelfRules()
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        var rules = GetRulesOrDefault(userId);
        return Ok(rules);
    }

    [HttpPost("UserRules/self")]
    public async Task<IActionResult> SaveSelfRules([FromBody] UserRulesDocument request)
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        // Allowed languages come from the current configuration as a case-insensitive set; without
        // a plugin instance the set is empty. The request is saved and echoed back as it stands
        // after Normalize runs on it.
        var allowedLanguages = (Plugin.Instance?.Configuration?.Languages ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        UserRulesNormalizer.Normalize(request, allowedLanguages);

        _store.SaveUserRules(userId, request);
        // Drops only this user's cached proxy entries so the next Browse request is fetched and
        // transformed under the new rules.
        _itemsProxyCache.ClearUser(userId);
        return Ok(request);
    }

    [HttpGet("UserRulesUi")]
    public IActionResult UserRulesUi()
    {
        // Page for per-user category rules; the embedded body is wrapped in a full document.
        Response.Headers["Content-Security-Policy"] =
            "default-src 'self'; base-uri 'self'; form-action 'self'; " +
            "img-src 'self' data:; style-src 'self' 'unsafe-inline'; " +
            "script-src 'self' 'unsafe-inline'; connect-src 'self';";
        // ReadEmbedded returns null when the resource is not in the assembly, which becomes a 404.
        var body = ReadEmbedded("Jellyfin.Plugin.Multilang.Configuration.userRulesPage.html");
        if (body == null)
        {
            return NotFound();
        }

        // The embedded resource holds only body markup; this wrapper adds the doctype, charset,
        // viewport and title.
        var fullHtml = "<!doctype html><html><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            "<title>Multilang User Rules</title></head><body>" + body + "</body></html>";
        return Content(fullHtml, "text/html");
    }

    [HttpGet("DebugUi/{itemId}")]
    public IActionResult DebugUi(string itemId)
    {
        // Same policy as the user rules page: resources, scripts and connections are limited to
        // the same origin, inline script and style are allowed, and images may also be data: URIs.
        Response.Headers["Content-Security-Policy"] =
            "default-src 'self'; base-uri 'self'; form-action 'self'; " +
            "img-src 'self' data:; style-src 'self' 'unsafe-inline'; " +
            "script-src 'self' 'unsafe-inline'; connect-src 'self';";
        // Served without authentication; the embedded debug markup is wrapped the same way as the
        // user rules page.
        var body = ReadEmbedded("Jellyfin.Plugin.Multilang.Configuration.debugPage.html");
        if (body == null)
        {
            return NotFound();
        }

        var fullHtml = "<!doctype html><html><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            "<title>Multilang Debug</title></head><body>" + body + "</body></html>";
        return Content(fullHtml, "text/html");
    }

    [HttpGet("AllowedLanguages")]
    public async Task<IActionResult> AllowedLanguages()
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        // Any authenticated user may read the configured languages; an empty array is returned
        // when the plugin is not loaded.
        return Ok(new { languages = Plugin.Instance?.Configuration?.Languages ?? [] });
    }

    /// <summary>
    /// includeChildren defaults to true when the query string omits it.
    /// </summary>
    [HttpPost("RefreshItem/{itemId}")]
    public async Task<IActionResult> RefreshItem(
        string itemId,
        [FromQuery] bool includeChildren = true,
        CancellationToken cancellationToken = default)
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        // Accepts any GUID format or a bare 32-digit hex string; only the Guid form is needed
        // here.
        if (!TryParseItemId(itemId, out _, out var itemGuid))
        {
            return BadRequest(new { error = "InvalidItemId" });
        }

        // userId comes from GetUserIdAsync in 32-digit "N" form, so Guid.Parse accepts it.
        var user = _userManager.GetUserById(Guid.Parse(userId));
        // A missing user and an item the user cannot see both give 404.
        if (user == null || !CanAccessItem(itemGuid, userId))
        {
            return NotFound();
        }

        // The refresh is awaited before the response is sent, and the request's cancellation token
        // is passed through to it.
        await _refreshService.RefreshItemAsync(itemGuid, includeChildren, cancellationToken, user).ConfigureAwait(false);
        // The item id is echoed in 32-digit lowercase form, whatever form the caller sent.
        return Ok(new { itemId = itemGuid.ToString("N"), includeChildren });
    }

    /// <summary>
    /// Order of work: authenticate and resolve the user, record the policy generation, build the
    /// proxy request, try the cache, try a local genres answer, otherwise fetch upstream through
    /// the coalescer. A successful response is transformed when rules are enabled, the raw body may
    /// be stored, the request is logged, and the result is returned. With rules disabled the
    /// upstream body passes through unchanged and nothing is cached.
    /// </summary>
    [HttpGet("ItemsProxy")]
    public async Task<IActionResult> ItemsProxy([FromQuery] string url, [FromQuery] bool precache, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return BadRequest(new { error = "MissingUrl" });
        }

        // The raw token is needed as well as the user id because the upstream call is made as the
        // caller with this token.
        var token = GetTokenFromRequest();
        if (string.IsNullOrWhiteSpace(token))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        // A disabled account is rejected here even when its token still resolves to a user.
        var cachedUser = _userManager.GetUserById(Guid.Parse(userId));
        if (cachedUser == null || cachedUser.HasPermission(PermissionKind.IsDisabled))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        // The policy DTO serialized to JSON is a comparable snapshot. The returned generation
        // prefixes the coalescing key below, so callers share an in-flight fetch only when their
        // generations match, and it is handed to both cache stores.
        var userPolicy = JsonSerializer.Serialize(_userManager.GetUserDto(cachedUser).Policy);
        var policyGeneration = _itemsProxyCache.ObserveUserPolicy(userId, userPolicy);

        var rules = GetRulesOrDefault(userId);
        // Build receives rules.Enabled as well as the URL and user, and returns null for a URL it
        // rejects, which becomes a 400 InvalidUrl.
        var proxyRequest = ItemsProxyRequestBuilder.Build(
            Request,
            url,
            userId,
            rules.Enabled);
        if (proxyRequest == null)
        {
            return BadRequest(new { error = "InvalidUrl" });
        }

        // Total time is measured from here, after authentication and request building; this figure
        // is what the cache threshold is compared against.
        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        var cfg = Plugin.Instance?.Configuration ?? new PluginConfiguration();

        // Categories are still evaluated per request, so stored JSON cannot serve stale rules.
        // The cache avoids multi-second SQL/classification work for identical base Browse URLs.
        var cacheAllowed = rules.Enabled &&
            cfg.ItemsProxyCacheTtlMinutes > 0 &&
            cfg.ItemsProxyCacheMaxMiB > 0;
        // The TTL is clamped to at least one minute. A configured TTL of 0 already turns caching
        // off through cacheAllowed, so the clamp only affects the value passed around; a setting
        // of 30 gives 30 minutes.
        var cacheTtl = TimeSpan.FromMinutes(Math.Max(1, cfg.ItemsProxyCacheTtlMinutes));

        // A real Browse request makes its target profile hot; precache requests do not.
        if (!precache && cacheAllowed)
        {
            // Feeds the precache service with the caller's token, client locale and the library
            // kinds chosen for precaching; precache requests themselves are excluded so they do
            // not count as user activity.
            _itemsProxyPrecacheService.ObserveUserActivity(
                userId,
                token,
                proxyRequest.Controls.ClientLocale,
                cfg.PrecacheMovieLibraries,
                cfg.PrecacheTvShowLibraries);
        }

        // On a hit, the stored raw body is transformed again with the current rules and request
        // controls. The log records upstreamMs as 0 and transformMs equal to total time.
        if (cacheAllowed && _itemsProxyCache.TryGet(proxyRequest.CacheKey, cacheTtl, out var cached))
        {
            var cachedTransform = _itemsProxyTransformer.TransformItemsResponse(cached.Body, rules, proxyRequest.Controls);
            totalSw.Stop();
            _itemsProxyCache.RecordRequest(
                proxyRequest.NormalizedUrlForCache,
                cacheHit: true,
                cacheStored: false,
                statusCode: 200,
                itemCount: cached.ItemCount,
                totalMs: totalSw.ElapsedMilliseconds,
                upstreamMs: 0,
                transformMs: totalSw.ElapsedMilliseconds,
                sizeBytes: cached.SizeBytes,
                inFlightCoalesced: false);

            // The content type is taken from the stored entry, and Content replies with 200.
            return Content(cachedTransform.Body, cached.ContentType);
        }

        // With rules enabled, a genres request may be answered locally without an upstream call;
        // if TryBuildGenresResponse returns false, the request continues to the normal upstream
        // path.
        if (rules.Enabled && proxyRequest.IsGenresRequest)
        {
            if (_itemsProxyTransformer.TryBuildGenresResponse(proxyRequest.GenreMedia, proxyRequest.Controls.ClientLocale, out var genresBody))
            {
                totalSw.Stop();
                // The size is logged in UTF-8 bytes and the item count is read from the root JSON
                // array.
                var genreBytes = Encoding.UTF8.GetByteCount(genresBody);
                _itemsProxyCache.RecordRequest(
                    proxyRequest.NormalizedUrlForCache,
                    cacheHit: false,
                    cacheStored: false,
                    statusCode: 200,
                    itemCount: ItemsProxyTransformer.CountRootArrayItems(genresBody),
                    totalMs: totalSw.ElapsedMilliseconds,
                    upstreamMs: 0,
                    transformMs: totalSw.ElapsedMilliseconds,
                    sizeBytes: genreBytes,
                    inFlightCoalesced: false);
                return Content(genresBody, "application/json");
            }
        }

        // Upstream time includes any wait on another caller's in-flight fetch that this request
        // joins.
        var upstreamSw = System.Diagnostics.Stopwatch.StartNew();

        // A cache miss can still have many identical callers. Share one upstream response
        // and transform it independently for each caller.
        var coalesced = await _itemsProxyRequestCoalescer.GetOrFetchAsync(
            policyGeneration.ToString() + "|" + proxyRequest.NormalizedUrlForCache,
            async sharedCancellationToken =>
            {
                // Uses the named client "Multilang.Jellyfin". Scheme, host and port come from
                // LocalApiUri, and only the path and query of the parsed upstream URL are carried
                // over.
                var upstreamClient = _httpClientFactory.CreateClient("Multilang.Jellyfin");
                var upstreamUri = new Uri(_itemsProxyPrecacheService.LocalApiUri, proxyRequest.Upstream.PathAndQuery);
                using var upstreamRequest = new HttpRequestMessage(HttpMethod.Get, upstreamUri);

                // The token is sent in all three forms that GetTokenFromRequest itself reads: the
                // Authorization Token value, X-Emby-Token and X-MediaBrowser-Token.
                upstreamRequest.Headers.TryAddWithoutValidation("Authorization", $"MediaBrowser Token=\"{token}\"");
                upstreamRequest.Headers.TryAddWithoutValidation("X-Emby-Token", token);
                upstreamRequest.Headers.TryAddWithoutValidation("X-MediaBrowser-Token", token);

                // The send and the body read use the cancellation token supplied by the coalescer,
                // not the caller's own token.
                using var upstreamResponse = await upstreamClient.SendAsync(upstreamRequest, sharedCancellationToken)
                    .ConfigureAwait(false);
                // The body is read as text whatever the status, so error bodies from upstream are
                // passed back to the caller.
                var upstreamBody = await upstreamResponse.Content.ReadAsStringAsync(sharedCancellationToken)
                    .ConfigureAwait(false);
                // When upstream sends no Content-Type, application/json is assumed.
                return new ItemsProxyUpstreamResponse(
                    (int)upstreamResponse.StatusCode,
                    upstreamBody,
                    upstreamResponse.Content.Headers.ContentType?.ToString() ?? "application/json");
            },
            cancellationToken)
            .ConfigureAwait(false);
        upstreamSw.Stop();
        var body = coalesced.Response.Body;

        var itemIds = Array.Empty<string>();
        var transformMs = 0L;
        // Only successful responses are transformed, and only when rules are enabled. Otherwise
        // the raw body is returned and itemIds stays empty, which also prevents both cache stores
        // below.
        if (coalesced.Response.IsSuccessStatusCode && rules.Enabled)
        {
            var transformSw = System.Diagnostics.Stopwatch.StartNew();
            var transform = _itemsProxyTransformer.TransformItemsResponse(body, rules, proxyRequest.Controls);
            body = transform.Body;
            itemIds = transform.ItemIds;
            transformSw.Stop();
            transformMs = transformSw.ElapsedMilliseconds;
        }

        totalSw.Stop();
        var contentType = coalesced.Response.ContentType;
        // Logged size is the UTF-8 byte count of the body actually returned, which may be the
        // transformed one.
        var responseBytes = Encoding.UTF8.GetByteCount(body);

        // Store raw JSON, not transformed JSON. Translation/override assignments can change while a
        // URL is hot; replaying stored bytes through the current classifier avoids stale display rows.
        // Requiring resolved item IDs prevents caching empty pages.
        var cacheStored = false;
        // Only responses slower than the configured threshold go into the main cache; a negative
        // threshold is clamped to 0, which admits every response. With a 500 ms threshold, a 320
        // ms response skips this store and falls to the micro cache below.
        if (cacheAllowed &&
            coalesced.Response.IsSuccessStatusCode &&
            itemIds.Length > 0 &&
            totalSw.ElapsedMilliseconds >= Math.Max(0, cfg.ItemsProxyCacheThresholdMs))
        {
            // The size limit is converted from MiB to bytes in long arithmetic, so 64 becomes
            // 67,108,864 without int overflow.
            cacheStored = _itemsProxyCache.Store(
                proxyRequest.CacheKey,
                userId,
                proxyRequest.NormalizedUrlForCache,
                itemIds.Length,
                coalesced.Response.Body,
                contentType,
                totalSw.ElapsedMilliseconds,
                (long)cfg.ItemsProxyCacheMaxMiB * 1024L * 1024L,
                cacheTtl,
                policyGeneration);
        }

        // Responses too quick for the normal threshold are kept briefly in the micro cache.
        if (cacheAllowed &&
            !cacheStored &&
            coalesced.Response.IsSuccessStatusCode &&
            itemIds.Length > 0)
        {
            // StoreMicro takes policyGeneration before cacheTtl, the reverse of Store's argument
            // order.
            _itemsProxyCache.StoreMicro(
                proxyRequest.CacheKey,
                userId,
                proxyRequest.NormalizedUrlForCache,
                itemIds.Length,
                coalesced.Response.Body,
                contentType,
                totalSw.ElapsedMilliseconds,
                (long)cfg.ItemsProxyCacheMaxMiB * 1024L * 1024L,
                policyGeneration,
                cacheTtl);
        }

        // inFlightCoalesced tells whether this caller joined a fetch that another caller had
        // already started.
        _itemsProxyCache.RecordRequest(
            proxyRequest.NormalizedUrlForCache,
            cacheHit: false,
            cacheStored: cacheStored,
            statusCode: coalesced.Response.StatusCode,
            itemCount: itemIds.Length,
            totalMs: totalSw.ElapsedMilliseconds,
            upstreamMs: upstreamSw.ElapsedMilliseconds,
            transformMs: transformMs,
            sizeBytes: responseBytes,
            inFlightCoalesced: coalesced.JoinedExistingRequest);

        // The upstream status code is kept, so upstream errors reach the client with their
        // original code and body.
        return new ContentResult
        {
            StatusCode = coalesced.Response.StatusCode,
            Content = body,
            ContentType = contentType
        };
    }

    [HttpGet("CacheEntries")]
    public async Task<IActionResult> CacheEntries()
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        // Admin-only view of the proxy cache's current entries.
        return Ok(_itemsProxyCache.GetEntries());
    }

    [HttpPost("ClearCache")]
    public async Task<IActionResult> ClearCache()
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        // Drops every user's cached proxy responses.
        _itemsProxyCache.ClearAll();
        return Ok(new { cleared = true });
    }

    [HttpGet("ItemsProxyRequests")]
    public async Task<IActionResult> ItemsProxyRequests()
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        // Admin-only list of recent proxy requests with the timings and sizes recorded by
        // RecordRequest.
        return Ok(_itemsProxyCache.GetRecentRequests());
    }

    [HttpGet("RefreshDiagnostics")]
    public async Task<IActionResult> RefreshDiagnostics()
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        return Ok(_refreshService.GetDiagnostics());
    }

    [HttpGet("ExportInfo")]
    public async Task<IActionResult> ExportInfo()
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        // Reports database and asset sizes along with two configuration flags; asset mode falls
        // back to "url" and cleanup to false when the plugin is not loaded.
        var storage = _backupService.GetStorageInfo();
        return Ok(new
        {
            databaseBytes = storage.DatabaseBytes,
            assetsBytes = storage.AssetsBytes,
            cleanupDataOnUninstall = Plugin.Instance?.Configuration?.CleanupDataOnUninstall ?? false,
            assetStorageMode = Plugin.Instance?.Configuration?.AssetStorageMode ?? "url"
        });
    }

    /// <summary>
    /// When the query omits them, plugin and user settings are included, while the translations
    /// database and downloaded assets are excluded.
    /// </summary>
    [HttpGet("Export")]
    public async Task<IActionResult> Export(
        [FromQuery] bool pluginSettings = true,
        [FromQuery] bool userSettings = true,
        [FromQuery] bool translationsDatabase = false,
        [FromQuery] bool downloadedAssets = false)
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        // Assets are only exported together with the database, so asking for assets alone is
        // rejected.
        if (downloadedAssets && !translationsDatabase)
        {
            return BadRequest(new { error = "AssetsRequireDatabase" });
        }

        // Backup creation briefly blocks normal Multilang reads/downloads so that both
        // SQLite data and the asset tree are consistent.
        using var maintenance = await _store.EnterMaintenanceAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        // The archive is built fully in memory while the maintenance scope is held; the scope ends
        // when the action returns, before the bytes are written to the response.
        var bytes = _backupService.Export(
            new BackupExportOptions(pluginSettings, userSettings, translationsDatabase, downloadedAssets),
            Plugin.Instance?.Configuration ?? new PluginConfiguration());
        // The name uses UTC time with the invariant culture, giving
        // multilang-export-yyyyMMdd-HHmmss.zip.
        var fileName = "multilang-export-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".zip";
        return File(bytes, "application/zip", fileName);
    }

    [HttpPost("Import")]
    public async Task<IActionResult> Import()
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        // Expects a multipart form with a "file" part; an absent or zero-length file gives 400
        // MissingFile.
        var form = await Request.ReadFormAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        var file = form.Files.GetFile("file");
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { error = "MissingFile" });
        }

        // Unlike export, every import section defaults to included when its form field is absent.
        var options = new BackupImportOptions(
            FormBool(form, "pluginSettings", true),
            FormBool(form, "userSettings", true),
            FormBool(form, "translationsDatabase", true),
            FormBool(form, "downloadedAssets", true));
        if (options.DownloadedAssets && !options.TranslationsDatabase)
        {
            return BadRequest(new { error = "AssetsRequireDatabase" });
        }

        try
        {
            // The upload stream is opened before the maintenance scope is entered; the scope
            // covers the import itself and the cache clear.
            await using var stream = file.OpenReadStream();
            using var maintenance = await _store.EnterMaintenanceAsync(HttpContext.RequestAborted).ConfigureAwait(false);
            // ImportAdmin receives the current configuration and a callback that applies a
            // replacement configuration; the callback does nothing if the plugin instance is null.
            var result = _backupService.ImportAdmin(
                stream,
                options,
                Plugin.Instance?.Configuration ?? new PluginConfiguration(),
                cfg => Plugin.Instance?.UpdateConfiguration(cfg));

            // Global settings and restored user rules may have changed; drop every cached response.
            _itemsProxyCache.ClearAll();
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is turned into a 400 carrying its message; other
            // exceptions propagate.
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpPost("CleanupAll")]
    public async Task<IActionResult> CleanupAll([FromBody] CleanupAllRequest request)
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        // The body must set Confirm to true; otherwise nothing is reset.
        if (!request.Confirm)
        {
            return BadRequest(new { error = "ConfirmationRequired" });
        }

        // Reset must win over an in-flight request/save.
        using var maintenance = await _store.EnterMaintenanceAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        // Inside the maintenance scope the configuration is replaced with defaults, the store is
        // reset, and then the proxy cache is cleared, in that order.
        Plugin.Instance?.UpdateConfiguration(new PluginConfiguration());
        _store.ResetAll();
        _itemsProxyCache.ClearAll();
        return Ok(new { cleaned = true });
    }

    [HttpGet("UserRules/self/export")]
    public async Task<IActionResult> ExportSelfRules()
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        // Exports the stored rules, or the disabled default document when none exist; the file
        // name contains the caller's 32-digit user id.
        var bytes = _backupService.ExportUserRules(userId, GetRulesOrDefault(userId));
        return File(bytes, "application/zip", $"multilang-user-rules-{userId}.zip");
    }

    [HttpPost("UserRules/self/import/inspect")]
    public async Task<IActionResult> InspectSelfRulesImport()
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        var form = await Request.ReadFormAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        var file = form.Files.GetFile("file");
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { error = "MissingFile" });
        }

        try
        {
            await using var stream = file.OpenReadStream();
            // Returns only the inspection result for the uploaded archive against the caller; no
            // cache is cleared here.
            return Ok(_backupService.InspectUserImport(stream, userId));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpPost("UserRules/self/import")]
    public async Task<IActionResult> ImportSelfRules()
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        var form = await Request.ReadFormAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        var file = form.Files.GetFile("file");
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { error = "MissingFile" });
        }

        try
        {
            await using var stream = file.OpenReadStream();
            // sourceUserId is optional and is passed as null when the form omits it.
            var result = _backupService.ImportUser(
                stream,
                userId,
                form.TryGetValue("sourceUserId", out var source) ? source.ToString() : null);
            // The user's cache is cleared only when the import reports at least one imported user
            // setting.
            if (result.UserSettingsImported > 0)
            {
                _itemsProxyCache.ClearUser(userId);
            }

            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Raw debug view: facts, debug translations and the caller's rules. Unlike
    /// DebugResolveForUser, facts may be null here and the item is still reported.
    /// </summary>
    [HttpGet("Debug/{itemId}")]
    public async Task<IActionResult> DebugItem(string itemId)
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        if (!TryParseItemId(itemId, out var itemId32, out var itemGuid))
        {
            return BadRequest(new { error = "InvalidItemId" });
        }

        if (!CanAccessItem(itemGuid, userId))
        {
            return NotFound();
        }

        var stored = _store.GetFacts(itemId32);
        var originalList = _store.GetTranslationsForDebug(itemId32);
        var rules = GetRulesOrDefault(userId);
        var payload = new
        {
            itemId = itemId32,
            facts = stored,
            original = originalList,
            userRules = rules
        };

        return Ok(payload);
    }

    [HttpGet("Debug/{itemId}/self")]
    public async Task<IActionResult> DebugItemForSelf(string itemId)
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        // Same result as DebugResolve/{itemId}; both resolve for the caller with the visibility
        // check applied.
        return DebugResolveForUser(itemId, userId);
    }

    [HttpGet("Debug/{itemId}/{userId}")]
    public async Task<IActionResult> DebugItemForUser(string itemId, string userId)
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { error = "AdminRequired" });
        }

        // The target user id may be in any GUID form or 32 hex digits and is reduced to lowercase
        // 32-digit form.
        var normalizedUserId = NormalizeUserId(userId);
        if (normalizedUserId == null)
        {
            return BadRequest(new { error = "InvalidUserId" });
        }

        // administrator: true skips the visibility check for the target user, so an admin can
        // trace items that user cannot see.
        return DebugResolveForUser(itemId, normalizedUserId, administrator: true);
    }

    [HttpGet("DebugResolve/{itemId}")]
    public async Task<IActionResult> DebugResolveItem(string itemId)
    {
        var userId = await GetUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(userId))
        {
            return Unauthorized(new { error = "NotAuthenticated" });
        }

        return DebugResolveForUser(itemId, userId);
    }

    /// <summary>
    /// Repeats the proxy's per-item steps for one item and returns every intermediate: needed
    /// languages, stored translations and assets, rule traces, the chosen category, each field's
    /// action list and resolution attempts, missing data per configured language, and the genres.
    /// </summary>
    private IActionResult DebugResolveForUser(string itemId, string userId, bool administrator = false)
    {
        if (!TryParseItemId(itemId, out var itemId32, out var itemGuid))
        {
            return BadRequest(new { error = "InvalidItemId" });
        }

        if (!administrator && !CanAccessItem(itemGuid, userId))
        {
            return NotFound();
        }

        var facts = _store.GetFacts(itemId32);
        if (facts == null)
        {
            return NotFound(new { error = "FactsMissing" });
        }

        var rules = GetRulesOrDefault(userId);
        var configuredLanguages = Plugin.Instance?.Configuration?.Languages ?? [];
        var neededLangs = _itemsProxyTransformer.GetNeededLanguages(rules);
        // Languages are the configured ones plus those referenced by the rule actions plus
        // "Original", with blanks removed and case-insensitive duplicates collapsed to their first
        // occurrence. Configured ["en","de"] and referenced ["DE","fr"] give
        // ["en","de","fr","Original"].
        var languages = configuredLanguages
            .Concat(neededLangs)
            .Append("Original")
            .Where(lang => !string.IsNullOrWhiteSpace(lang))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var translations = _store.GetTranslations(new[] { itemId32 }, languages);
        var assets = _store.GetAssets(new[] { itemId32 }, languages);
        // Both lookups are keyed by the 32-digit item id; when nothing is stored, TryGetValue
        // leaves byLang or byKind null, and the resolvers and report below receive null.
        translations.TryGetValue(itemId32, out var byLang);
        assets.TryGetValue(itemId32, out var byKind);
        var classificationFacts = _itemsProxyTransformer.GetClassificationFacts(rules, facts);
        // Traces every category against the same classification facts; firstMatchedRuleTrace in
        // the response is the first trace whose Result is true.
        var ruleTraces = (rules.Categories ?? [])
            .Select(category => CategoryRuleEvaluator.Trace(category, classificationFacts))
            .ToArray();
        // Matched is the category whose rule matched and Effective is the one whose actions are
        // applied; either may be null, which the response reports as a Fallback placeholder.
        var categoryMatch = _itemsProxyTransformer.PickCategoryMatch(rules, classificationFacts);
        var category = categoryMatch.Effective;
        // The optional mlLocale query value selects a sort language; when absent it is the empty
        // string.
        var sortLanguage = Request.Query.TryGetValue("mlLocale", out var countryQuery) ? countryQuery.ToString() : string.Empty;
        var sortLocale = ItemsProxySorting.ResolveSortLocale(rules.SortLocale, sortLanguage);
        // The genre preview uses the query value when one is given and the resolved sort locale
        // otherwise.
        var sortPreview = string.IsNullOrWhiteSpace(sortLanguage) ? sortLocale : sortLanguage;

        // Builds each action field's ordered action list for the effective category, keyed
        // case-insensitively; the lookups below index this dictionary by field name.
        var actions = MultilangConstants.ActionFields.ToDictionary(
            @field => @field,
            @field => ItemsProxyTransformer.GetActionList(rules, category, @field).ToArray(),
            StringComparer.OrdinalIgnoreCase);

        var titleResolution = TraceResolveField("title", actions["title"], facts, byLang);
        var overviewResolution = TraceResolveField("overview", actions["overview"], facts, byLang);
        var taglineResolution = TraceResolveField("tagline", actions["tagline"], facts, byLang);
        var posterResolution = TraceResolveAsset("poster", actions["poster"], byKind);
        var logoResolution = TraceResolveAsset("logo", actions["logo"], byKind);
        var bannerResolution = TraceResolveAsset("banner", actions["banner"], byKind);
        var thumbResolution = TraceResolveAsset("thumb", actions["thumb"], byKind);
        var backdropResolution = TraceResolveAsset("backdrop", actions["backdrop"], byKind);
        var genres = ResolveGenresForDebug(facts, sortPreview);

        return Ok(new
        {
            userId,
            itemId = itemId32,
            rulesEnabled = rules.Enabled,
            sortLocale = rules.SortLocale,
            selectedCountry = sortLanguage,
            resolvedSortLocale = sortLocale,
            selectedSortLanguage = sortPreview,
            configuredLanguages,
            actionReferencedLanguages = neededLangs,
            translationLanguages = languages,
            matchedCategory = (object?)categoryMatch.Matched ?? new { id = "fallback", name = "Fallback" },
            appliedCategory = (object?)category ?? new { id = "fallback", name = "Fallback" },
            duplicateLabelResolved = categoryMatch.DuplicateLabelResolved,
            classification = new
            {
                collectionWithoutTmdbId = !rules.TrustTmdbCollections && facts.Kind.Equals("collection", StringComparison.OrdinalIgnoreCase),
                ruleTraces,
                firstMatchedRuleTrace = ruleTraces.FirstOrDefault(trace => trace.Result)
            },
            categoryActions = actions,
            resolution = new
            {
                title = titleResolution,
                overview = overviewResolution,
                tagline = taglineResolution,
                poster = posterResolution,
                logo = logoResolution,
                banner = bannerResolution,
                thumb = thumbResolution,
                backdrop = backdropResolution
            },
            missing = BuildMissingDataReport(configuredLanguages, byLang, byKind),
            originalFacts = facts,
            classificationFacts,
            resolvedText = new
            {
                title = titleResolution.Result,
                overview = overviewResolution.Result,
                tagline = taglineResolution.Result
            },
            resolvedAssets = new
            {
                poster = posterResolution.Result,
                logo = logoResolution.Result,
                banner = bannerResolution.Result,
                thumb = thumbResolution.Result,
                backdrop = backdropResolution.Result
            },
            genres,
            result = new
            {
                title = DebugTextOutput(titleResolution.Result),
                overview = DebugTextOutput(overviewResolution.Result),
                tagline = DebugTextOutput(taglineResolution.Result),
                tags = new
                {
                    poster = DebugAssetOutput(posterResolution.Result),
                    logo = DebugAssetOutput(logoResolution.Result),
                    banner = DebugAssetOutput(bannerResolution.Result),
                    thumb = DebugAssetOutput(thumbResolution.Result)
                },
                backdrop = DebugAssetOutput(backdropResolution.Result),
                genres
            },
            storedTranslationLanguages = byLang?.Keys
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? Array.Empty<string>(),
            storedAssetLanguages = byKind?.ToDictionary(
                kind => kind.Key,
                kind => kind.Value.Keys.OrderBy(lang => lang, StringComparer.OrdinalIgnoreCase).ToArray(),
                StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        });
    }

    /// <summary>
    /// Runs the transformer's real field resolution while collecting every attempt through
    /// attempts.Add. The first attempt flagged Chosen names the action and reason; if none is
    /// chosen, Change true means the field was cleared and Change false means Jellyfin's value
    /// stays.
    /// </summary>
    private static DebugTextResolution TraceResolveField(
        string field,
        IReadOnlyList<string> actions,
        FactsData facts,
        Dictionary<string, Dictionary<string, string>>? byLang)
    {
        var attempts = new List<ItemsProxyResolutionAttempt>();
        var result = ItemsProxyTransformer.ResolveField(field, actions, facts, byLang, attempts.Add);
        var chosen = attempts.FirstOrDefault(attempt => attempt.Chosen);
        return new DebugTextResolution(
            field,
            actions.ToArray(),
            attempts.ToArray(),
            result,
            chosen?.Action ?? (result.Change ? "Clear" : "Jellyfin"),
            chosen?.Reason ?? (result.Change ? "No action had data; field is cleared" : "No action had data; use Jellyfin"));
    }

    /// <summary>
    /// Same tracing as TraceResolveField for an image kind, resolving against the per-kind,
    /// per-language asset map.
    /// </summary>
    private static DebugAssetResolution TraceResolveAsset(
        string kind,
        IReadOnlyList<string> actions,
        Dictionary<string, Dictionary<string, string>>? byKind)
    {
        var attempts = new List<ItemsProxyResolutionAttempt>();
        var result = ItemsProxyTransformer.ResolveAsset(kind, actions, byKind, attempts.Add);
        var chosen = attempts.FirstOrDefault(attempt => attempt.Chosen);
        return new DebugAssetResolution(
            kind,
            actions.ToArray(),
            attempts.ToArray(),
            result,
            chosen?.Action ?? (result.Change ? "Clear" : "Jellyfin"),
            chosen?.Reason ?? (result.Change ? "No action had data; image is cleared" : "No action had data; use Jellyfin"));
    }

    /// <summary>
    /// Serialized into the debug response; Attempts lists each action tried in order, and
    /// SelectedAction and Reason summarize the outcome.
    /// </summary>
    private sealed record DebugTextResolution(
        string Field,
        string[] Actions,
        ItemsProxyResolutionAttempt[] Attempts,
        ItemsProxyResolvedText Result,
        string SelectedAction,
        string Reason);

    private sealed record DebugAssetResolution(
        string Kind,
        string[] Actions,
        ItemsProxyResolutionAttempt[] Attempts,
        ItemsProxyResolvedAsset Result,
        string SelectedAction,
        string Reason);

    /// <summary>
    /// For each distinct, non-blank configured language in case-insensitive order, lists the text
    /// fields and asset kinds that have no value stored. A language with a title but no overview
    /// and no poster reports fields ["overview"], assets ["poster"] and complete false.
    /// </summary>
    private static object[] BuildMissingDataReport(
        IEnumerable<string> configuredLanguages,
        Dictionary<string, Dictionary<string, string>>? byLang,
        Dictionary<string, Dictionary<string, string>>? byKind)
    {
        return configuredLanguages
            .Where(lang => !string.IsNullOrWhiteSpace(lang))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(lang => lang, StringComparer.OrdinalIgnoreCase)
            .Select(lang =>
            {
                var fields = MultilangConstants.TextFields
                    .Where(@field => string.IsNullOrWhiteSpace(ItemsProxyTransformer.GetTranslatedField(byLang, lang, @field)))
                    .ToArray();
                var assets = MultilangConstants.AssetKinds
                    .Where(kind => string.IsNullOrWhiteSpace(ItemsProxyTransformer.GetAsset(byKind, kind, lang)))
                    .ToArray();
                return (object)new
                {
                    lang,
                    fields,
                    assets,
                    complete = fields.Length == 0 && assets.Length == 0
                };
            })
            .ToArray();
    }

    /// <summary>
    /// "Multilang" means the plugin replaces Jellyfin's value; cleared is true when it replaces it
    /// with a blank.
    /// </summary>
    private static object DebugTextOutput(ItemsProxyResolvedText text)
    {
        return new
        {
            source = text.Change ? "Multilang" : "Jellyfin",
            value = text.Value,
            cleared = text.Change && string.IsNullOrWhiteSpace(text.Value)
        };
    }

    /// <summary>
    /// Only a replaced, non-blank asset value is converted to an image tag; an unchanged value is
    /// reported as it stands.
    /// </summary>
    private static object DebugAssetOutput(ItemsProxyResolvedAsset asset)
    {
        return new
        {
            source = asset.Change ? "Multilang" : "Jellyfin",
            value = asset.Change && !string.IsNullOrWhiteSpace(asset.Value)
                ? ItemsProxyTransformer.ToImageTag(asset.Value)
                : asset.Value,
            cleared = asset.Change && string.IsNullOrWhiteSpace(asset.Value)
        };
    }

    /// <summary>
    /// Returns nothing when the facts map to no genre media. Otherwise each TMDb genre id from the
    /// facts is looked up by name for the given locale, and locked is true only when a name was
    /// found.
    /// </summary>
    private object[] ResolveGenresForDebug(FactsData facts, string locale)
    {
        var media = ItemsProxyTransformer.GenreMediaForFacts(facts);
        if (media.Length == 0)
        {
            return Array.Empty<object>();
        }

        var namesById = _store.GetGenreNames(media, locale);
        return ItemsProxyTransformer.ParseJsonIntArray(facts.GenreTmdbIdsJson)
            .Select(id =>
            {
                var found = namesById.TryGetValue(id, out var value);
                return (object)new
                {
                    // Built with the invariant culture, so genre 18 becomes "tmdb-18".
                    id = "tmdb-" + id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    tmdbId = id,
                    media,
                    value = value ?? string.Empty,
                    locked = found
                };
            })
            .ToArray();
    }

    /// <summary>
    /// The provider name is trimmed and lowercased, so " TMDB " matches "tmdb". A missing key
    /// returns 200 with ok false, while an unknown provider returns 400.
    /// </summary>
    [HttpPost("TestProvider")]
    public async Task<IActionResult> TestProvider([FromBody] TestProviderRequest request, CancellationToken cancellationToken)
    {
        if (!await IsRequesterAdminAsync().ConfigureAwait(false))
        {
            return Unauthorized(new { ok = false, error = "AdminRequired" });
        }

        var provider = (request.Provider ?? string.Empty).Trim().ToLowerInvariant();
        var apiKey = (request.ApiKey ?? string.Empty).Trim();
        if (apiKey.Length == 0)
        {
            return Ok(new { ok = false, error = "MissingApiKey" });
        }

        var client = _httpClientFactory.CreateClient();
        if (provider == "tmdb")
        {
            // The key is URL-escaped into the query, and ok reflects only whether the
            // configuration endpoint answered with a success status.
            using var tmdbTest = await client.GetAsync(
                $"https://api.themoviedb.org/3/configuration?api_key={Uri.EscapeDataString(apiKey)}",
                cancellationToken).ConfigureAwait(false);
            return Ok(new
            {
                ok = tmdbTest.IsSuccessStatusCode,
                statusCode = (int)tmdbTest.StatusCode
            });
        }
        else if (provider == "fanart")
        {
            // Key validation for fanart is delegated to FanartClient.
            var fanartOk = await _fanartClient.TestApiKeyAsync(apiKey, cancellationToken).ConfigureAwait(false);
            return Ok(new { ok = fanartOk });
        }

        return BadRequest(new { ok = false, error = "UnknownProvider" });
    }

    /// <summary>
    /// The default document has Enabled false, which makes the proxy pass responses through
    /// untransformed and keeps caching off for that user.
    /// </summary>
    private UserRulesDocument GetRulesOrDefault(string userId)
    {
        var existing = _store.GetUserRules(userId);
        if (existing != null)
        {
            return existing;
        }

        var doc = new UserRulesDocument();
        doc.Enabled = false;
        return doc;
    }

    /// <summary>
    /// no-cache lets browsers keep the file but makes them revalidate before each use.
    /// </summary>
    private IActionResult ServeEmbedded(string resource, string contentType)
    {
        var content = ReadEmbedded(resource);
        if (content == null)
        {
            return NotFound();
        }

        Response.Headers["Cache-Control"] = "no-cache";
        return Content(content, contentType);
    }

    /// <summary>
    /// Looks up the manifest resource by its full name in this assembly and returns null when it is
    /// absent; the text is read with StreamReader's default UTF-8 decoding.
    /// </summary>
    private static string? ReadEmbedded(string resource)
    {
        var asm = Assembly.GetExecutingAssembly();
        using var stream = asm.GetManifestResourceStream(resource);
        if (stream == null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Tries the authenticated user object first, then a non-empty UserId from the same info.
    /// Failing both, it looks the request token up as a session using the device id and remote IP.
    /// It returns the id in 32-digit "N" form, or null when nothing resolves.
    /// </summary>
    private async Task<string?> GetUserIdAsync()
    {
        var authInfo = await _authorizationContext.GetAuthorizationInfo(HttpContext).ConfigureAwait(false);
        if (authInfo?.IsAuthenticated == true)
        {
            if (authInfo.User != null)
            {
                return authInfo.User.Id.ToString("N");
            }

            if (authInfo.UserId != Guid.Empty)
            {
                return authInfo.UserId.ToString("N");
            }
        }

        var token = GetTokenFromRequest();
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        var deviceId = authInfo?.DeviceId ?? string.Empty;
        var session = await _sessionManager
            .GetSessionByAuthenticationToken(token, deviceId, remoteIp)
            .ConfigureAwait(false);

        return session?.UserId.ToString("N");
    }

    /// <summary>
    /// Any GUID form is reformatted to lowercase "N" form; otherwise a trimmed 32-character hex
    /// string is lowercased, and anything else returns null.
    /// </summary>
    private static string? NormalizeUserId(string userId)
    {
        userId = (userId ?? string.Empty).Trim();
        if (Guid.TryParse(userId, out var guid))
        {
            return guid.ToString("N");
        }

        return userId.Length == 32 && userId.All(Uri.IsHexDigit)
            ? userId.ToLowerInvariant()
            : null;
    }

    private async Task<bool> IsRequesterAdminAsync()
    {
        // A null user id fails TryParse, so unauthenticated callers are treated as non-admins.
        if (!Guid.TryParse(await GetUserIdAsync().ConfigureAwait(false), out var userId))
        {
            return false;
        }

        var user = _userManager.GetUserById(userId);
        return user?.HasPermission(PermissionKind.IsAdministrator) == true;
    }

    /// <summary>
    /// userId must be parseable as a GUID, since Guid.Parse throws otherwise; callers pass ids from
    /// GetUserIdAsync or NormalizeUserId. Returns false for an unknown or disabled user or an
    /// unknown item, and otherwise defers to the item's standalone visibility for that user.
    /// </summary>
    private bool CanAccessItem(Guid itemId, string userId)
    {
        var user = _userManager.GetUserById(Guid.Parse(userId));
        if (user == null || user.HasPermission(PermissionKind.IsDisabled))
        {
            return false;
        }

        var item = _libraryManager.GetItemById(itemId);
        return item?.IsVisibleStandalone(user) == true;
    }

    /// <summary>
    /// A missing field yields the fallback. A present field is true only for "1", "true" or "on" in
    /// any case, so "0", "yes" or an empty value give false.
    /// </summary>
    private static bool FormBool(IFormCollection form, string key, bool fallback)
    {
        if (!form.TryGetValue(key, out var value))
        {
            return fallback;
        }

        var raw = value.ToString();
        return raw.Equals("1", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the query "token", the query "api_key", X-Emby-Token, X-MediaBrowser-Token and
    /// finally the Authorization header, returning the first non-blank value.
    /// </summary>
    private string? GetTokenFromRequest()
    {
        var request = HttpContext?.Request;
        if (request == null)
        {
            return null;
        }

        if (request.Query.TryGetValue("token", out var tokenFromQuery) && !string.IsNullOrWhiteSpace(tokenFromQuery))
        {
            return tokenFromQuery.ToString();
        }

        if (request.Query.TryGetValue("api_key", out var apiKey) && !string.IsNullOrWhiteSpace(apiKey))
        {
            return apiKey.ToString();
        }

        var xEmbyToken = request.Headers["X-Emby-Token"].ToString();
        if (!string.IsNullOrWhiteSpace(xEmbyToken))
        {
            return xEmbyToken;
        }

        var xmbToken = request.Headers["X-MediaBrowser-Token"].ToString();
        if (!string.IsNullOrWhiteSpace(xmbToken))
        {
            return xmbToken;
        }

        var authHeader = request.Headers.Authorization.ToString();
        // Extracts the quoted Token value: 'MediaBrowser Client="x", Token="abc"' yields "abc". An
        // empty Token="" leaves end equal to start, so null is returned.
        var tokenIdx = authHeader.IndexOf("Token=\"", StringComparison.OrdinalIgnoreCase);
        if (tokenIdx >= 0)
        {
            int start = tokenIdx + "Token=\"".Length;
            int end = authHeader.IndexOf('"', start);
            if (end > start)
            {
                return authHeader[start..end];
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts any GUID format through Guid.TryParse, or a 32-digit hex string that is lowercased
    /// and parsed with "N". Both outputs are set on success; on failure they stay empty and
    /// default.
    /// </summary>
    private static bool TryParseItemId(string itemId, out string itemId32, out Guid itemGuid)
    {
        itemId32 = string.Empty;
        itemGuid = default;

        if (Guid.TryParse(itemId, out var guid))
        {
            itemGuid = guid;
            // The 32-digit id is produced through the store's own conversion, so it matches the
            // keys the store uses.
            itemId32 = TranslationStore.ToItemId32(guid);
            return true;
        }

        if (itemId.Length == 32 && itemId.All(Uri.IsHexDigit))
        {
            itemId32 = itemId.ToLowerInvariant();
            itemGuid = Guid.ParseExact(itemId32, "N");
            return true;
        }

        return false;
    }
}
