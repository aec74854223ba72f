namespace Jellyfin.Plugin.Multilang.Services;

/// <summary>
/// Catalog of built-in lead articles for SortTitle generation, keyed by
/// language tag (case-insensitive).
/// </summary>
public sealed class SortArticleCatalog
{
    private static readonly Dictionary<string, string[]> BuiltIns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"]    = ["a", "an", "the"],
        ["en-US"] = ["a", "an", "the"],
        ["en-GB"] = ["a", "an", "the"],
        ["fi"]    = [],
        ["fi-FI"] = [],
        ["sv"]    = ["en", "ett"],
        ["sv-SE"] = ["en", "ett"],
        ["fr"]    = ["l'", "le", "la", "les", "un", "une", "des"],
        ["de"]    = ["der", "die", "das", "ein", "eine"],
        ["es"]    = ["el", "la", "los", "las", "un", "una"],
        ["it"]    = ["il", "lo", "la", "gli", "le", "un", "una"],
    };

    /// <summary>Return a read-only view of the built-in catalog.</summary>
    public IReadOnlyDictionary<string, string[]> GetBuiltIns() => BuiltIns;
}
