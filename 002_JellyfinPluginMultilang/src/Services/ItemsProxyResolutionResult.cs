/*
 * Small immutable types that hold the results of resolving an item's text, assets and category
 * rules, along with a record of one lookup attempt.
 */
using Jellyfin.Plugin.Multilang.Data;

namespace Jellyfin.Plugin.Multilang.Services;

/// <summary>
/// Language is null unless the caller supplies one.
/// </summary>
public readonly record struct ItemsProxyResolvedText(bool Change, string? Value, string? Language = null);

public readonly record struct ItemsProxyResolvedAsset(bool Change, string? Value);

public readonly record struct ItemsProxyCategoryMatch(
    UserCategoryRule? Matched,
    UserCategoryRule? Effective,
    bool DuplicateLabelResolved);

public sealed record ItemsProxyResolutionAttempt(
    string Action,
    string Source,
    string LookupKey,
    bool HasValue,
    bool Chosen,
    string Value,
    string Reason);
