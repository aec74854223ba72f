namespace Jellyfin.Plugin.Multilang.Data;

/// <summary>
/// Domain object for one item's cached TMDB truth. Mirrors the multilang_tmdb_facts
/// columns 1:1 but uses native types — the repository layer converts to and from rows.
/// </summary>
public sealed record FactsData(
    string ItemId,
    string? TmdbId,
    string Kind,
    string? OriginalTitle,
    string? OriginalLanguage,
    string? OriginalLanguageAll,
    string? OriginCountriesJson,
    string? ProductionCountriesJson,
    string? SpokenLanguagesJson,
    string? AudioTrackLanguage,
    string? GenreTmdbIdsJson,
    long MissingCheckedAt,
    long FullCheckedAt);

/// <summary>Counts of what a local cleanup removed.</summary>
public readonly record struct LocalCleanupResult(
    int TranslationsDeleted,
    int AssetsDeleted,
    int GenresDeleted,
    int AssetFilesDeleted);

/// <summary>Counts of rows imported from a database.</summary>
public readonly record struct ImportDatabaseResult(
    int Facts,
    int Translations,
    int Assets,
    int Genres);

/// <summary>One genre row, typed for easy consumption.</summary>
public readonly record struct GenreRow(
    int TmdbId,
    string? Media,
    string? Lang,
    string Name);
