using MediaBrowser.Model.Plugins;
using System;
using System.Xml.Serialization;

namespace Jellyfin.Plugin.Multilang.Configuration;

/// <summary>
/// Plugin configuration. Property names are part of the settings page contract.
/// </summary>
public sealed class PluginConfiguration : BasePluginConfiguration
{
    public bool EnableLogging { get; set; }

    public bool VerboseLogging { get; set; }

    /// <summary>
    /// Remove the plugin's stored data on uninstall.
    /// </summary>
    public bool CleanupDataOnUninstall { get; set; }

    // --- Sources ---------------------------------------------------------------------------

    /// <summary>TMDB v3 API key.</summary>
    public string TmdbApiKey { get; set; } = string.Empty;

    /// <summary>Fanart.tv project API key.</summary>
    public string FanartApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Wanted languages as BCP-47 tags, in the order the user listed them.
    /// </summary>
    public string[] Languages { get; set; } = new[] { "en-US", "fi-FI", "sv-SE" };

    /// <summary>
    /// Per-provider metadata and artwork priority.
    /// </summary>
    public ProviderState[] Providers { get; set; } =
    [
        new ProviderState { Id = "tmdb", MetadataOrder = 0, ArtworkOrder = 0 },
        new ProviderState { Id = "fanart", MetadataOrder = -1, ArtworkOrder = 1 },
    ];

    // --- Scheduler -------------------------------------------------------------------------

    /// <summary>
    /// Days to wait before a library item <em>without</em> data is checked again.
    /// </summary>
    public int WaitDaysForMissingData { get; set; } = 7;

    /// <summary>
    /// Days to wait before a library item that <em>has</em> data is checked again.
    /// </summary>
    public int WaitDaysForExistingData { get; set; } = 60;

    /// <summary>
    /// Cache /Items proxying only when the upstream response took at least this long, ms.
    /// </summary>
    public int ItemsProxyCacheThresholdMs { get; set; } = 1000;

    /// <summary>Minutes a cached /Items response stays fresh.</summary>
    public int ItemsProxyCacheTtlMinutes { get; set; } = 120;

    /// <summary>Total budget for the proxy response cache, MiB.</summary>
    public int ItemsProxyCacheMaxMiB { get; set; } = 50;

    /// <summary>
    /// Pre-warm the movie-library API responses.
    /// </summary>
    public bool PrecacheMovieLibraries { get; set; } = true;

    /// <summary>
    /// Pre-warm the TV-show-library API responses.
    /// </summary>
    public bool PrecacheTvShowLibraries { get; set; } = true;

    // --- Storage ---------------------------------------------------------------------------

    /// <summary>
    /// How images are stored; defaults to <c>url</c>.
    /// </summary>
    public string AssetStorageMode { get; set; } = "url";

    // --- Sorting ---------------------------------------------------------------------------

    /// <summary>Master switch for ignoring leading articles when sorting titles.</summary>
    public bool IgnoreArticlesWhenSorting { get; set; } = true;

    /// <summary>
    /// Fallback title language code for sorting. Empty = none.
    /// </summary>
    public string JellyfinTitleLanguageFallback { get; set; } = string.Empty;

    /// <summary>
    /// Per-language leading-articles tables, serialized as <c>SortArticles</c> with
    /// <c>SortArticleEntry</c> items.
    /// </summary>
    [XmlArray("SortArticles"), XmlArrayItem("SortArticleEntry")]
    public SortArticleEntry[] ArticleEntries { get; set; } = Array.Empty<SortArticleEntry>();
}

/// <summary>Persisted order choice for one provider.</summary>
public sealed class ProviderState
{
    /// <summary>Provider id, e.g. <c>tmdb</c>.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Relative metadata priority.
    /// </summary>
    public int MetadataOrder { get; set; } = -1;

    /// <summary>Relative artwork priority, separate from <see cref="MetadataOrder"/>.</summary>
    public int ArtworkOrder { get; set; } = -1;
}

/// <summary>One row of the leading-articles table.</summary>
public sealed class SortArticleEntry
{
    /// <summary>null = inherit the global <see cref="PluginConfiguration.IgnoreArticlesWhenSorting"/>.</summary>
    public bool? AlwaysApply { get; set; }

    public string Language { get; set; } = string.Empty;

    public string Articles { get; set; } = string.Empty;
}
