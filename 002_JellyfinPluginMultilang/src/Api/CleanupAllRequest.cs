using System.Diagnostics.CodeAnalysis;

namespace Jellyfin.Plugin.Multilang.Api;

/// <summary>
/// Explicit confirmation guard for destructive cleanup.
/// </summary>
/// <param name="Confirm">Must be true for cleanup to run.</param>
[SuppressMessage("Maintainability", "CA1515", Justification = "Public API types must be accessible to external API consumers.")]
public sealed record CleanupAllRequest(bool Confirm);
