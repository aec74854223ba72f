/*
 * Decides whether an item's localized metadata and artwork are due for refetching, and does the
 * refetch. Each check compares persisted fetch states, keyed "metadata:<language>" or
 * "artwork:<provider>", with a scope string built from the item and the current settings, and with
 * a cutoff derived from the wait days. A changed scope, or an incomplete result older than the
 * cutoff, triggers work. RefreshAsync fetches TMDb metadata per language in parallel, fills the
 * "Original" slot, then merges artwork by provider priority and can store it as local files.
 * Aggregate jobs only re-store local artwork files.
 */
using Jellyfin.Plugin.Multilang.Configuration;
using Jellyfin.Plugin.Multilang.Data;
using Jellyfin.Plugin.Multilang.Services.Assets;
using Jellyfin.Plugin.Multilang.Services.Providers;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Multilang.Services.Refresh;

/// <summary>Fetches localized metadata and artwork for items and decides when an item needs a refresh.</summary>
public sealed class ItemFetcher
{
    private readonly TranslationStore _store;
    private readonly TmdbClient _tmdb;
    private readonly FanartClient _fanart;
    private readonly AssetStorageService _assets;
    private readonly ILogger<ItemFetcher> _logger;
    /// <summary>
    /// One limiter per fetcher, built with a 250 ms interval. It is passed to every TMDb call, so
    /// the up to four parallel metadata fetches and the image fetch share it. Fanart calls do not
    /// receive it.
    /// </summary>
    private readonly FetchRateLimiter _limiter = new(TimeSpan.FromMilliseconds(250));

    public ItemFetcher(TranslationStore store, TmdbClient tmdb, FanartClient fanart, AssetStorageService storage, ILogger<ItemFetcher> logger)
    {
        _store = store;
        _tmdb = tmdb;
        _fanart = fanart;
        _assets = storage;
        _logger = logger;
    }

    public bool NeedsLocalWork(string itemId, PluginConfiguration cfg) =>
        cfg.AssetStorageMode == "local" && _store.GetStoredAssets(itemId).Any(NeedsLocalFile);

    /// <summary>
    /// Assets without a source URL are never counted. An asset with a source URL counts when its
    /// stored path cannot be normalized to a local path or the file at that path is gone.
    /// </summary>
    private bool NeedsLocalFile(StoredAsset asset) => asset.SourceUrl.Length > 0
        && (!_store.TryNormalizeLocalAssetPath(asset.Path, out var path) || !File.Exists(path));

    /// <summary>
    /// Mirrors the decisions RefreshAsync makes for a non-full job, without fetching anything, and
    /// returns true at the first reason found.
    /// </summary>
    public bool NeedsRefresh(RefreshItemInfo item, PluginConfiguration cfg)
    {
        var states = _store.GetFetchStates(item.ItemId);
        var languages = Languages(cfg);
        var texts = _store.GetTranslations([item.ItemId], [.. languages, "Original"]).GetValueOrDefault(item.ItemId) ?? [];
        var cutoff = MissingCutoff(cfg);
        var original = _store.GetFacts(item.ItemId)?.OriginalLanguage ?? "";
        foreach (var language in languages)
        {
            if (NeedsMetadata(item, language, language, texts, states, false, cutoff)) return true;
        }

        // The original language is checked on its own only when no configured language shares its
        // base. For example, original "ja" with languages ["en", "de"] checks the "Original" slot
        // and requests "ja".
        if (original.Length > 0 && !languages.Any(lang => SameLanguage(lang, original))
            && NeedsMetadata(item, "Original", original, texts, states, false, cutoff)) return true;
        // When a configured language shares the original's base, RefreshAsync copies that
        // language's texts instead of fetching. A missing "Original" entry therefore means that
        // copy has not happened yet.
        if (original.Length > 0 && languages.Any(lang => SameLanguage(lang, original)) && !texts.ContainsKey("Original")) return true;
        var stored = _store.GetStoredAssets(item.ItemId);
        if (cfg.AssetStorageMode == "local" && stored.Any(asset => asset.SourceUrl.Length > 0
            && (!_store.TryNormalizeLocalAssetPath(asset.Path, out var previous) || !File.Exists(previous)))) return true;
        var providers = Providers(item, cfg);
        var scope = ArtworkScope(item, languages, original, providers);
        // Only languages are passed here, while RefreshAsync keys artwork by configured language
        // plus "Original". The "Original" key is dropped when the item has no original language.
        return providers.Any(provider => NeedsFetch(states.GetValueOrDefault("artwork:" + provider), scope, ArtworkMissing(stored,
            languages.Append("Original").Where(lang => lang != "Original" || original.Length > 0), providers, provider), false, cutoff));
    }

    /// <summary>Refreshes one item. Returns true when metadata was fetched or artwork changed.</summary>
    public async Task<bool> RefreshAsync(RefreshItemInfo item, PluginConfiguration cfg, RefreshJobType job, CancellationToken ct)
    {
        // Full forces every NeedsFetch to true. Aggregate skips all metadata fetching, does only
        // local artwork work, and does not mark the facts checked.
        var full = job == RefreshJobType.Full;
        var localOnly = job == RefreshJobType.Aggregate;
        var states = _store.GetFetchStates(item.ItemId);
        var languages = Languages(cfg);
        var texts = _store.GetTranslations([item.ItemId], [.. languages, "Original"]).GetValueOrDefault(item.ItemId) ?? [];
        var cutoff = MissingCutoff(cfg);
        var fetched = 0;
        // Languages are fetched concurrently, up to four at a time. The copy of original texts
        // below runs only after every fetch has finished, so it copies freshly saved data.
        await Parallel.ForEachAsync(languages, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (lang, _) => await FetchMetadataAsync(lang, lang).ConfigureAwait(false)).ConfigureAwait(false);

        var original = _store.GetFacts(item.ItemId)?.OriginalLanguage ?? "";
        if (original.Length > 0)
        {
            var representative = languages.FirstOrDefault(lang => SameLanguage(lang, original));
            if (representative is not null) _store.CopyOriginalTranslations(item.ItemId, representative);
            else await FetchMetadataAsync("Original", original).ConfigureAwait(false);
        }

        var artworkChanged = await RefreshArtwork(item, cfg, languages, original, states, full, localOnly, cutoff, ct).ConfigureAwait(false);
        // The third argument carries the current time only for full jobs and is 0 otherwise.
        if (!localOnly) _store.MarkFactsChecked(item, TranslationStore.NowUnixUtc(), full ? TranslationStore.NowUnixUtc() : 0, null);
        // The return is true when TMDb returned data for at least one language, even if it was
        // saved as incomplete, or when RefreshArtwork reported a change.
        return fetched > 0 || artworkChanged;

        async Task FetchMetadataAsync(string storedLanguage, string requestedLanguage)
        {
            if (localOnly || !NeedsMetadata(item, storedLanguage, requestedLanguage, texts, states, full, cutoff)) return;
            var data = await _tmdb.FetchMetadataAsync(item, requestedLanguage, cfg.TmdbApiKey, _limiter, ct).ConfigureAwait(false);
            // A result counts as complete only with a non-empty title and overview, plus a tagline
            // for movies. An incomplete state is retried once the cutoff passes.
            var hasMetadata = data is not null && data.Title.Length > 0 && data.Overview.Length > 0
                && (item.Kind != "movie" || data.Tagline.Length > 0);
            // The state scope includes the requested language. For "Original" this is the item's
            // real original code, so a change of original language invalidates the state. The last
            // flag is set for movies and TV, and for other kinds only when storing the first
            // configured language.
            _store.SaveMetadata(item, storedLanguage, data, new FetchState(Scope(item) + ":" + requestedLanguage, TranslationStore.NowUnixUtc(), hasMetadata),
                full, item.Kind is "movie" or "tv" || storedLanguage == languages[0]);
            // The counter is shared across the parallel lambdas, which is why it uses an atomic
            // increment.
            if (data is not null) Interlocked.Increment(ref fetched);
            if (cfg.EnableLogging) _logger.LogInformation("TMDb metadata {Result} item={ItemId} lang={Language} storedAs={StoredLanguage}",
                data is null ? "404" : "fetched", item.ItemId, requestedLanguage, storedLanguage);
        }
    }

    private static bool NeedsMetadata(RefreshItemInfo item, string storedLanguage, string requestedLanguage, Dictionary<string, Dictionary<string, string>> texts,
        Dictionary<string, FetchState> states, bool full, long cutoff)
    {
        var values = texts.GetValueOrDefault(storedLanguage);
        // Text counts as missing when the language has no entry, when any field key is absent, or
        // when a field is blank. A blank tagline is accepted for anything but movies.
        var missingText = values is null || MultilangConstants.TextFields.Any(field => !values.ContainsKey(field) || (field != "tagline" || item.Kind == "movie") && string.IsNullOrWhiteSpace(values[field]));
        return NeedsFetch(states.GetValueOrDefault("metadata:" + storedLanguage), Scope(item) + ":" + requestedLanguage, missingText, full, cutoff);
    }

    /// <summary>
    /// The scope for an episode might read "tvepisode:1399:2:5". Metadata states append the
    /// language, as in "tvepisode:1399:2:5:de-DE".
    /// </summary>
    private static string Scope(RefreshItemInfo item) => $"{item.Kind}:{item.TmdbId}:{item.SeasonNumber}:{item.EpisodeNumber}";

    /// <summary>
    /// Worked case with 7 wait days: an incomplete state checked 3 days ago is skipped, and after 8
    /// days it is refetched. Missing data under a complete state is refetched at once, because the
    /// stored data contradicts the state.
    /// </summary>
    public static bool NeedsFetch(FetchState? state, string scope, bool dataMissing, bool full, long cutoff) =>
        full || state is null || state.Scope != scope || dataMissing && (state.Complete || state.CheckedAt <= cutoff) || !state.Complete && state.CheckedAt <= cutoff;

    private async Task<bool> RefreshArtwork(RefreshItemInfo item, PluginConfiguration cfg, string[] languages, string original, Dictionary<string, FetchState> states, bool full, bool localOnly, long cutoff, CancellationToken ct)
    {
        if (localOnly)
        {
            // Aggregate mode runs StoreAsync again for every asset with a source URL and saves the
            // result with no state updates. It returns whether any file needed repair beforehand.
            if (cfg.AssetStorageMode != "local") return false;
            var stored = _store.GetStoredAssets(item.ItemId);
            var repairing = stored.Any(NeedsLocalFile);
            var repaired = new List<StoredAsset>();
            foreach (var asset in stored)
            {
                var path = asset.SourceUrl.Length == 0 ? asset.Path : await _assets.StoreAsync(item.ItemId, asset.SourceUrl, true, ct).ConfigureAwait(false);
                repaired.Add(asset with { Path = path });
            }
            _store.SaveArtwork(item.ItemId, repaired, new Dictionary<string, FetchState>());
            return repairing;
        }
        var providers = Providers(item, cfg);
        // A lower index means higher priority. With providers ["tmdb", "fanart"], tmdb is 0 and
        // fanart is 1.
        var priority = providers.Select((provider, index) => (provider, index)).ToDictionary(p => p.provider, p => p.index);
        // Artwork is matched by base language, so a key like "pt-BR" looks up images tagged "pt".
        var wanted = languages.ToDictionary(lang => lang, BaseLanguage, StringComparer.OrdinalIgnoreCase);
        if (original.Length > 0) wanted["Original"] = BaseLanguage(original);
        var previous = _store.GetStoredAssets(item.ItemId);
        // Previous assets are kept only for languages that are still wanted and providers that are
        // still active.
        var selected = previous.Where(asset => wanted.ContainsKey(asset.Language) && priority.ContainsKey(asset.Provider)).ToDictionary(asset => (asset.Language, asset.Kind));
        var updates = new Dictionary<string, FetchState>();
        var scope = ArtworkScope(item, languages, original, providers);
        foreach (var provider in providers)
        {
            var kinds = ArtworkKinds(provider);
            var keys = wanted.Keys.SelectMany(lang => kinds.Select(kind => (lang, kind))).ToArray();
            // Fallback is needed when any of this provider's slots is empty or held by a provider
            // ranked below it.
            var fallbackNeeded = keys.Any(key => !selected.TryGetValue(key, out var asset) || priority[asset.Provider] > priority[provider]);
            if (localOnly || !NeedsFetch(states.GetValueOrDefault("artwork:" + provider), scope, fallbackNeeded, full, cutoff)) continue;
            Dictionary<string, Dictionary<string, string>> urls;
            if (provider == "tmdb")
            {
                var images = await _tmdb.FetchImagesAsync(item, cfg.TmdbApiKey, _limiter, ct).ConfigureAwait(false);
                urls = new() { ["poster"] = images?.Posters ?? [], ["logo"] = images?.Logos ?? [], ["backdrop"] = images?.Backdrops ?? [] };
            }
            else
            {
                var images = await _fanart.FetchMovieImagesAsync(item.TmdbId, cfg.FanartApiKey, ct).ConfigureAwait(false);
                urls = new() { ["poster"] = images?.Posters ?? [], ["logo"] = images?.Logos ?? [], ["banner"] = images?.Banners ?? [], ["thumb"] = images?.Thumbs ?? [] };
            }
            var complete = true;
            foreach (var key in keys)
            {
                selected.TryGetValue(key, out var current);
                var url = urls[key.kind].GetValueOrDefault(wanted[key.lang]);
                // No image for this slot marks the provider incomplete. An asset this provider
                // supplied earlier is dropped as stale, and an asset from another provider is
                // kept.
                if (string.IsNullOrWhiteSpace(url))
                {
                    complete = false;
                    if (current?.Provider == provider) selected.Remove(key);
                }
                else if (current is null || priority[provider] <= priority[current.Provider])
                    selected[key] = new StoredAsset(key.lang, key.kind, current?.SourceUrl == url ? current.Path : url, url, provider);
            }
            updates["artwork:" + provider] = new FetchState(scope, TranslationStore.NowUnixUtc(), complete);
            if (cfg.EnableLogging && cfg.VerboseLogging) _logger.LogInformation("Artwork fetched item={ItemId} provider={Provider} languages={Languages}", item.ItemId, provider, string.Join(",", wanted.Keys));
        }
        // Any provider fetch counts as a change, even when the resulting assets are identical.
        var changed = updates.Count > 0;
        if (cfg.AssetStorageMode == "local")
        {
            var keys = selected.Keys.ToArray();
            for (var index = 0; index < keys.Length; index++)
            {
                var key = keys[index];
                var asset = selected[key];
                var path = await _assets.StoreAsync(item.ItemId, asset.SourceUrl, true, ct).ConfigureAwait(false);
                selected[key] = asset with { Path = path };
                // In local mode every selected asset is passed to StoreAsync. A path that differs
                // from the previous one marks the item changed.
                changed |= path != asset.Path;
            }

        }

        var updated = selected.Values.ToArray();
        // Both lists are sorted by language, then kind, and compared element by element, so only
        // an actual difference or a change causes a save.
        if (changed || !previous.OrderBy(a => a.Language).ThenBy(a => a.Kind).SequenceEqual(updated.OrderBy(a => a.Language).ThenBy(a => a.Kind))) _store.SaveArtwork(item.ItemId, updated, updates);
        return changed;
    }

    private static string[] ArtworkKinds(string provider) =>
        provider == "tmdb" ? ["poster", "logo", "backdrop"] : ["poster", "logo", "banner", "thumb"];

    private static bool ArtworkMissing(IEnumerable<StoredAsset> assets, IEnumerable<string> languages, string[] providers, string provider)
    {
        // Only assets from active providers ranked at or above the given provider count as
        // present. With languages ["en", "Original"] and tmdb, the check covers six (language,
        // kind) pairs.
        var available = assets.Where(asset =>
        {
            var index = Array.IndexOf(providers, asset.Provider);
            return index >= 0 && index <= Array.IndexOf(providers, provider);
        }).Select(asset => (asset.Language, asset.Kind)).ToHashSet();
        return languages.Any(lang => ArtworkKinds(provider).Any(kind => !available.Contains((lang, kind))));
    }

    private static string[] Providers(RefreshItemInfo item, PluginConfiguration cfg)
    {
        // Episodes get no artwork providers. Fanart is used only for movies that have a Fanart API
        // key, and a negative ArtworkOrder disables a provider.
        if (item.Kind == "tvepisode") return [];
        return cfg.Providers.Where(p => p.ArtworkOrder >= 0).OrderBy(p => p.ArtworkOrder).Select(p => p.Id.Trim().ToLowerInvariant())
            .Where(p => p == "tmdb" || p == "fanart" && item.Kind == "movie" && !string.IsNullOrWhiteSpace(cfg.FanartApiKey)).ToArray();
    }

    /// <summary>
    /// Languages are sorted, so reordering them does not change the scope. Providers keep their
    /// priority order, so reordering them invalidates every artwork state.
    /// </summary>
    private static string ArtworkScope(RefreshItemInfo item, string[] languages, string original, string[] providers) =>
        Scope(item) + "|" + string.Join(",", languages.Order(StringComparer.OrdinalIgnoreCase)) + "|" + original + "|" + string.Join(",", providers);

    /// <summary>
    /// Negative wait days are clamped to 0. The cutoff then equals now, so every incomplete state
    /// qualifies for a retry.
    /// </summary>
    private static long MissingCutoff(PluginConfiguration cfg) => TranslationStore.NowUnixUtc() - (long)TimeSpan.FromDays(Math.Max(0, cfg.WaitDaysForMissingData)).TotalSeconds;

    /// <summary>
    /// Entries are trimmed, blanks are dropped, and case-insensitive duplicates are removed,
    /// keeping the first one. Element 0 is the first configured language.
    /// </summary>
    private static string[] Languages(PluginConfiguration cfg) =>
        [.. cfg.Languages.Select(lang => lang.Trim()).Where(lang => lang.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// "en-US" becomes "en". SameLanguage therefore treats "pt-BR" and "pt-PT" as equal.
    /// </summary>
    private static string BaseLanguage(string lang) => lang.Split('-')[0].ToLowerInvariant();

    private static bool SameLanguage(string left, string right) => BaseLanguage(left) == BaseLanguage(right);
}
