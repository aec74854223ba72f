using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.Multilang.Data;

/// <summary>
/// User-defined category rules.
/// </summary>
public sealed class UserRulesDocument
{
    /// <summary>Whether the rules are enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Locale name.</summary>
    public string SortLocale { get; set; } = "Auto";

    /// <summary>Fallback actions per field.</summary>
    public Dictionary<string, string[]> FallbackFieldActions { get; set; } = MultilangConstants.DefaultActionLists();

    /// <summary>Trust TMDB collections.</summary>
    public bool TrustTmdbCollections { get; set; } = true;

    /// <summary>Categories.</summary>
    public UserCategoryRule[] Categories { get; set; } = [];
}

/// <summary>
/// One category rule.
/// </summary>
public sealed class UserCategoryRule
{
    /// <summary>Identifier.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Label.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>Requirements.</summary>
    public UserCategoryRequirement[] Requirements { get; set; } = [];

    /// <summary>Combine.</summary>
    public bool MatchAllConditions { get; set; } = true;

    /// <summary>Scopes.</summary>
    public string[] Scopes { get; set; } = ["M", "S", "C"];

    /// <summary>Actions per field.</summary>
    public Dictionary<string, string[]> FieldActionLists { get; set; } = MultilangConstants.DefaultActionLists();
}

/// <summary>
/// Category Requirement.
/// </summary>
public sealed class UserCategoryRequirement
{
    /// <summary>Inter-field relation.</summary>
    public bool UseFieldOr { get; set; }

    /// <summary>Inter-value Operator.</summary>
    public bool UseOr { get; set; }

    /// <summary>Fields.</summary>
    public string[] Fields { get; set; } = [];

    /// <summary>Relation.</summary>
    public string Relation { get; set; } = string.Empty;

    /// <summary>Values.</summary>
    public string[] Values { get; set; } = [];
}
