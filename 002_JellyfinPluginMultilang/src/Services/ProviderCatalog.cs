namespace Jellyfin.Plugin.Multilang.Services;

/// <summary>Static facts about an upstream provider — display name plus which API key field it needs.</summary>
/// <param name="Id">Lowercase identifier (e.g. "tmdb").</param>
/// <param name="Name">Human label for the UI.</param>
/// <param name="SupportsMetadata">True when the provider fills metadata fields (title, overview, …).</param>
/// <param name="SupportsArtwork">True when the provider fills artwork fields (posters, logos, …).</param>
/// <param name="ApiKeyField">Name of the config property that holds this provider's API key.</param>
/// <param name="ApiKeyPlaceholder">Placeholder hint for the key input.</param>
public sealed record ProviderInfo(
    string Id,
    string Name,
    bool SupportsMetadata,
    bool SupportsArtwork,
    string ApiKeyField,
    string ApiKeyPlaceholder);

/// <summary>
/// Single source of truth for which providers Multilang knows about.
/// </summary>
public sealed class ProviderCatalog
{
    private static readonly ProviderInfo[] Items =
    [
        new("tmdb",   "TMDb",       SupportsMetadata: true,  SupportsArtwork: true, ApiKeyField: nameof(Configuration.PluginConfiguration.TmdbApiKey),   ApiKeyPlaceholder: "Mandatory API key"),
        new("fanart", "Fanart.tv",  SupportsMetadata: false, SupportsArtwork: true, ApiKeyField: nameof(Configuration.PluginConfiguration.FanartApiKey), ApiKeyPlaceholder: "Optional API key"),
    ];

    /// <summary>All known providers, in canonical order.</summary>
    public IReadOnlyList<ProviderInfo> Providers => Items;

    private readonly Dictionary<string, ProviderInfo> _byId = Items
        .ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="id"/> names a known provider (case-insensitive).</summary>
    public bool IsKnown(string id) => _byId.ContainsKey(id);
}
