using System.Diagnostics.CodeAnalysis;

namespace Jellyfin.Plugin.Multilang.Api;

/// <summary>
/// Request to test a provider's API key.
/// </summary>
/// <param name="Provider">Provider id to test (for example <c>tmdb</c> or <c>fanart</c>).</param>
/// <param name="ApiKey">API key to validate.</param>
[SuppressMessage("Maintainability", "CA1515", Justification = "Public API types must be accessible to external API consumers.")]
public sealed record TestProviderRequest(string Provider, string ApiKey);
