/*
 * Immutable records that describe a backup's storage sizes and manifest, and report the results of
 * inspecting or importing one.
 */
using Jellyfin.Plugin.Multilang.Data;

namespace Jellyfin.Plugin.Multilang.Services.Backup;

public sealed record BackupStorageInfo(long DatabaseBytes, long AssetsBytes);

public sealed record BackupManifest(
    string Format,
    int Version,
    DateTimeOffset CreatedUtc,
    string[] Sections);

/// <summary>
/// Pairs a user id with that user's rules, which may be null.
/// </summary>
public sealed record BackupUserRules(string UserId, UserRulesDocument? Rules);

public sealed record UserBackupInspectResult(
    int UserSettingsCount,
    bool ContainsCurrentUser,
    string[] UserIds);

/// <summary>
/// Reports per-category import counts, plus candidate user ids and whether a user must be chosen.
/// </summary>
public sealed record BackupImportResult(
    bool PluginSettingsImported,
    int UserSettingsImported,
    int UserSettingsIgnored,
    int FactsImported,
    int TranslationsImported,
    int AssetsImported,
    int GenresImported,
    int AssetFilesImported,
    int AssetFilesDeleted,
    string[] CandidateUserIds,
    bool NeedsUserSelection);
