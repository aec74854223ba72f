/*
 * Carries the admin settings between the stored plugin configuration and the admin page in both
 * directions. FromConfiguration copies stored values out for display and cleans only the asset
 * storage mode. ToConfiguration builds a fresh configuration from the edited values. On the way it
 * trims text, drops unknown providers and blank entries, and clamps numbers. Both directions share
 * NormalizeAssetStorageMode, so a stored or submitted mode always comes out as "local" or "url".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Jellyfin.Plugin.Multilang.Configuration;
using Jellyfin.Plugin.Multilang.Services;

namespace Jellyfin.Plugin.Multilang.Api;

/// <summary>
/// Admin-facing plugin configuration contract for the admin page.
/// </summary>
[SuppressMessage("Maintainability", "CA1515", Justification = "Public API types must be accessible to external API consumers.")]
public sealed class AdminConfigDto
{
    /// <summary>TMDb API key (empty when not set).</summary>
    public string TmdbApiKey { get; set; } = string.Empty;

    /// <summary>fanart.tv API key (empty when not set).</summary>
    public string FanartApiKey { get; set; } = string.Empty;

    /// <summary>Language priority (first wins).</summary>
    public string[] Languages { get; set; } = Array.Empty<string>();

    /// <summary>Provider priorities (first wins).</summary>
    public ProviderState[] Providers { get; set; } = Array.Empty<ProviderState>();

    /// <summary>Wait days before re-checking an entry that has no local data yet.</summary>
    public int WaitDaysForMissingData { get; set; }

    /// <summary>Wait days before refreshing an entry whose data already exists locally.</summary>
    public int WaitDaysForExistingData { get; set; }

    /// <summary>Milliseconds of original <c>/Items</c> latency before cache pagination is used.</summary>
    public int ItemsProxyCacheThresholdMs { get; set; }

    /// <summary>Minutes to retain temporary sorted <c>/Items</c> pages.</summary>
    public int ItemsProxyCacheTtlMinutes { get; set; }

    /// <summary>Memory cap in MiB for temporary sorted <c>/Items</c> pages.</summary>
    public int ItemsProxyCacheMaxMiB { get; set; }

    /// <summary>Whether to pre-warm cache rows proactively during scheduled tasks for movies.</summary>
    public bool PrecacheMovieLibraries { get; set; } = true;

    /// <summary>Whether to pre-warm cache rows proactively during scheduled tasks for TV shows.</summary>
    public bool PrecacheTvShowLibraries { get; set; } = true;

    /// <summary>Asset storage mode (<c>url</c> or <c>local</c>).</summary>
    public string AssetStorageMode { get; set; } = "url";

    /// <summary>Whether to strip sort-name articles for sorted listings (default on).</summary>
    public bool IgnoreArticlesWhenSorting { get; set; } = true;

    /// <summary>Language used when a requested language has no title data, or empty for no fallback.</summary>
    public string JellyfinTitleLanguageFallback { get; set; } = string.Empty;

    /// <summary>Per-language sort-name article rules. Order defines priority for sort stripping.</summary>
    public SortArticleEntry[] ArticleEntries { get; set; } = Array.Empty<SortArticleEntry>();

    /// <summary>Enable plugin logging.</summary>
    public bool EnableLogging { get; set; }

    /// <summary>Enable verbose plugin logging.</summary>
    public bool VerboseLogging { get; set; }

    /// <summary>Whether to remove plugin asset/cache data when the plugin is uninstalled.</summary>
    public bool CleanupDataOnUninstall { get; set; }

    /// <summary>
    /// Builds a DTO from persisted configuration.
    /// </summary>
    public static AdminConfigDto FromConfiguration(PluginConfiguration cfg)
    {
        // Every value except AssetStorageMode is passed through unchanged. Language, provider and
        // article lists reach the view exactly as stored, including any blanks or duplicates saved
        // earlier.
        return new AdminConfigDto
        {
            TmdbApiKey = cfg.TmdbApiKey,
            FanartApiKey = cfg.FanartApiKey,
            Languages = cfg.Languages,
            Providers = cfg.Providers,
            WaitDaysForMissingData = cfg.WaitDaysForMissingData,
            WaitDaysForExistingData = cfg.WaitDaysForExistingData,
            ItemsProxyCacheThresholdMs = cfg.ItemsProxyCacheThresholdMs,
            ItemsProxyCacheTtlMinutes = cfg.ItemsProxyCacheTtlMinutes,
            ItemsProxyCacheMaxMiB = cfg.ItemsProxyCacheMaxMiB,
            PrecacheMovieLibraries = cfg.PrecacheMovieLibraries,
            PrecacheTvShowLibraries = cfg.PrecacheTvShowLibraries,
            AssetStorageMode = NormalizeAssetStorageMode(cfg.AssetStorageMode),
            IgnoreArticlesWhenSorting = cfg.IgnoreArticlesWhenSorting,
            JellyfinTitleLanguageFallback = cfg.JellyfinTitleLanguageFallback,
            ArticleEntries = cfg.ArticleEntries,
            EnableLogging = cfg.EnableLogging,
            VerboseLogging = cfg.VerboseLogging,
            CleanupDataOnUninstall = cfg.CleanupDataOnUninstall,
        };
    }

    /// <summary>
    /// Applies sanitized updates onto persisted configuration. Unknown providers are rejected.
    /// </summary>
    public PluginConfiguration ToConfiguration(ProviderCatalog providerCatalog)
    {
        // Only the properties listed here are set, so any configuration property missing from this
        // DTO keeps the new object's default instead of the stored value. Providers are filtered
        // with providerCatalog.IsKnown on the raw id before it is trimmed and lowercased, and
        // duplicate provider ids are not merged. Wait days are clamped to 0 and up, so -5 becomes
        // 0. Cache TTL and memory cap are clamped to at least 1, so 0 becomes 1. Article entries
        // with a blank language are dropped, and null article text becomes empty. EnableLogging is
        // forced on whenever VerboseLogging is on.
        return new PluginConfiguration
        {
            TmdbApiKey = TmdbApiKey?.Trim() ?? string.Empty,
            FanartApiKey = FanartApiKey?.Trim() ?? string.Empty,
            Languages = NormalizeLanguages(Languages),
            Providers = Providers
                .Where(p => providerCatalog.IsKnown(p.Id))
                .Select(p => new ProviderState
                {
                    Id = p.Id.Trim().ToLowerInvariant(),
                    MetadataOrder = p.MetadataOrder,
                    ArtworkOrder = p.ArtworkOrder,
                })
                .ToArray(),
            WaitDaysForMissingData = Math.Max(0, WaitDaysForMissingData),
            WaitDaysForExistingData = Math.Max(0, WaitDaysForExistingData),
            ItemsProxyCacheThresholdMs = Math.Max(0, ItemsProxyCacheThresholdMs),
            ItemsProxyCacheTtlMinutes = Math.Max(1, ItemsProxyCacheTtlMinutes),
            ItemsProxyCacheMaxMiB = Math.Max(1, ItemsProxyCacheMaxMiB),
            PrecacheMovieLibraries = PrecacheMovieLibraries,
            PrecacheTvShowLibraries = PrecacheTvShowLibraries,
            AssetStorageMode = NormalizeAssetStorageMode(AssetStorageMode),
            IgnoreArticlesWhenSorting = IgnoreArticlesWhenSorting,
            JellyfinTitleLanguageFallback = JellyfinTitleLanguageFallback?.Trim() ?? string.Empty,
            ArticleEntries = ArticleEntries
                .Where(e => !string.IsNullOrWhiteSpace(e.Language))
                .Select(e => new SortArticleEntry
                {
                    Language = e.Language.Trim(),
                    Articles = e.Articles ?? string.Empty,
                    AlwaysApply = e.AlwaysApply,
                })
                .ToArray(),
            EnableLogging = EnableLogging || VerboseLogging,
            VerboseLogging = VerboseLogging,
            CleanupDataOnUninstall = CleanupDataOnUninstall,
        };
    }

    /// <summary>
    /// Turns the submitted language priority list into clean, unique codes while keeping the order
    /// the admin chose.
    /// </summary>
    private static string[] NormalizeLanguages(IEnumerable<string> languages)
    {
        // Null items become empty and are then removed together with whitespace-only ones.
        // Distinct keeps the first spelling of a code and its position, so [" en ", "EN", "",
        // "de"] becomes ["en", "de"].
        return languages
            .Select(l => (l ?? string.Empty).Trim())
            .Where(l => l.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Limits the storage mode to the two values the rest of the plugin accepts, whatever the
    /// stored or submitted text is.
    /// </summary>
    private static string NormalizeAssetStorageMode(string? value)
    {
        // The check trims and ignores case, so " LOCAL " gives "local". Anything else, including
        // null, empty or an unsupported value such as "s3", falls back to "url".
        return string.Equals(value?.Trim(), "local", StringComparison.OrdinalIgnoreCase)
            ? "local"
            : "url";
    }
}
