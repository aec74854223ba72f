namespace Jellyfin.Plugin.Multilang.Services.Providers;

/// <summary>
/// Classification for a failed provider request.
/// </summary>
public enum ProviderFailureKind
{
    /// <summary>Retry later.</summary>
    Retryable = 0,

    /// <summary>Do not retry.</summary>
    Terminal = 1,

    /// <summary>The request failed before an answer arrived.</summary>
    Transport = 2,
}
