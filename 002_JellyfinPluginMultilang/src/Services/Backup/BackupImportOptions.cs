/*
 * Holds four flags, each choosing one backup section to import.
 */
namespace Jellyfin.Plugin.Multilang.Services.Backup;

public sealed record BackupImportOptions(
    bool PluginSettings,
    bool UserSettings,
    bool TranslationsDatabase,
    bool DownloadedAssets);
