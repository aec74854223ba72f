namespace Jellyfin.Plugin.Multilang.Services;

/// <summary>
/// Holds the result-shaping controls supported by the items proxy.
/// </summary>
/// <param name="SortBy">The requested sort key.</param>
/// <param name="SortOrder">The requested sort direction.</param>
/// <param name="NameStartsWith">The requested name prefix.</param>
/// <param name="StartIndex">The requested zero-based result offset.</param>
/// <param name="Limit">The requested page size.</param>
/// <param name="ClientLocale">The client locale.</param>
/// <param name="GenreIds">The requested genre identifiers.</param>
/// <param name="ApplyLocalPaging">Whether this proxy applies paging locally.</param>
public sealed record ItemsProxyControls(
    string? SortBy,
    string? SortOrder,
    string? NameStartsWith,
    int StartIndex,
    int Limit,
    string ClientLocale,
    string? GenreIds,
    bool ApplyLocalPaging = true);
