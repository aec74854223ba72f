/*
 * Packs Multilang data into a zip archive and applies such archives back to the server. The data
 * is plugin configuration JSON, per-user rule JSON, a copy of the translation database and the
 * files under the asset directory, with a manifest naming the sections included. Every export and
 * import works inside its own temporary directory, which the finally block always tries to delete.
 * Imports first copy the incoming stream to a file on disk, then open it as a zip and reject it
 * unless the manifest format matches. Admin import then applies sections in a fixed order: plugin
 * settings, user rules, database, then assets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Jellyfin.Plugin.Multilang.Configuration;
using Jellyfin.Plugin.Multilang.Data;
using Jellyfin.Plugin.Multilang.Rules;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.Multilang.Services.Backup;

/// <summary>Portable Multilang export/import: plugin settings, per-user rules, an optional database and downloaded assets.</summary>
public sealed partial class MultilangBackupService
{
    private const string ManifestName = "manifest.json";
    private const string PluginConfigName = "plugin-config.json";
    private const string DatabaseName = "translations.sqlite";
    /// <summary>
    /// User rule entries are named "user-rules/&lt;id&gt;.json", and imports can recover the id
    /// from that file name when the JSON does not carry one.
    /// </summary>
    private const string UserRulesPrefix = "user-rules/";
    private const string AssetsPrefix = "assets/";

    private readonly TranslationStore _store;
    private readonly ILibraryManager _libraryManager;
    private readonly IUserManager _userManager;

    public MultilangBackupService(TranslationStore store, ILibraryManager libraryManager, IUserManager userManager)
    {
        _store = store;
        _libraryManager = libraryManager;
        _userManager = userManager;
    }

    public BackupStorageInfo GetStorageInfo()
    {
        var usage = _store.GetStorageUsage();
        return new BackupStorageInfo(usage.DatabaseBytes, usage.AssetBytes);
    }

    public byte[] Export(BackupExportOptions options, PluginConfiguration configuration)
        => Export(options, configuration, null);

    /// <summary>
    /// Turns on only the user-settings section, so the blank PluginConfiguration is never written;
    /// the id is normalized so it can be compared against the store's keys.
    /// </summary>
    public byte[] ExportUserRules(string userId)
        => Export(new BackupExportOptions(false, true, false, false), new PluginConfiguration(), NormalizeUserId(userId));

    /// <summary>
    /// Writes the supplied rules document instead of reading the store, and falls back to the raw
    /// id when it is not a 32-hex or GUID value; the manifest lists only "user-settings".
    /// </summary>
    public byte[] ExportUserRules(string userId, UserRulesDocument rules)
    {
        var normalized = NormalizeUserId(userId) ?? userId;
        var dir = CreateTempDir();
        try
        {
            var path = Path.Combine(dir, "multilang-user-export.zip");
            using (var fs = File.Create(path))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                AddJson(zip, UserRulesPrefix + normalized + ".json", new BackupUserRules(normalized, rules));
                AddJson(zip, ManifestName, new BackupManifest("Jellyfin.Plugin.Multilang.Export", 1, DateTimeOffset.UtcNow, ["user-settings"]));
            }
            return File.ReadAllBytes(path);
        }
        finally { TryDeleteDirectory(dir); }
    }

    /// <summary>
    /// A null onlyUserId exports every user's rules. The ZipArchive must be disposed before
    /// ReadAllBytes, because the archive's central directory is written on dispose.
    /// </summary>
    private byte[] Export(BackupExportOptions options, PluginConfiguration configuration, string? onlyUserId)
    {
        var dir = CreateTempDir();
        try
        {
            var components = new List<string>();
            var zipPath = Path.Combine(dir, "multilang-export.zip");
            using (var fs = File.Create(zipPath))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                if (options.PluginSettings)
                {
                    AddJson(zip, PluginConfigName, configuration);
                    components.Add("plugin-settings");
                }

                if (options.UserSettings)
                {
                    foreach (var user in _store.GetAllUserRules().Where(user => onlyUserId is null || user.Key.Equals(onlyUserId, StringComparison.OrdinalIgnoreCase)))
                    {
                        AddJson(zip, UserRulesPrefix + user.Key + ".json", new BackupUserRules(user.Key, user.Value));
                    }
                    // The component is recorded even when no user matched, so the manifest can
                    // list "user-settings" with no rule entries.
                    components.Add("user-settings");
                }

                if (options.TranslationsDatabase)
                {
                    // The store writes its database copy into the temp directory, and that file is
                    // then added to the archive under the fixed entry name.
                    var databasePath = Path.Combine(dir, DatabaseName);
                    _store.ExportTranslationDatabase(databasePath);
                    zip.CreateEntryFromFile(databasePath, DatabaseName, CompressionLevel.Optimal);
                    components.Add("translations-database");
                }

                if (options.DownloadedAssets)
                {
                    AddAssets(zip);
                    components.Add("downloaded-assets");
                }

                // The manifest is written last so it can list exactly the sections added above.
                AddJson(zip, ManifestName, new BackupManifest("Jellyfin.Plugin.Multilang.Export", 1, DateTimeOffset.UtcNow, components.ToArray()));
            }

            return File.ReadAllBytes(zipPath);
        }
        finally
        {
            TryDeleteDirectory(dir);
        }
    }

    public BackupImportResult ImportAdmin(Stream stream, BackupImportOptions options, PluginConfiguration currentConfiguration, Action<PluginConfiguration> saveConfiguration)
    {
        // Assets are only accepted together with the database, and this check throws before any
        // temp file or store change happens.
        if (options.DownloadedAssets && !options.TranslationsDatabase)
        {
            throw new InvalidOperationException("Downloaded assets can only be imported together with the translations database.");
        }

        var dir = CreateTempDir();
        try
        {
            var archive = Path.Combine(dir, "import.zip");
            using (var fs = File.Create(archive))
            {
                // ZipFile.OpenRead needs a file path, so the whole upload is staged on disk first.
                stream.CopyTo(fs);
            }

            using var zip = ZipFile.OpenRead(archive);
            ValidateManifest(zip);
            var databaseFile = Path.Combine(dir, DatabaseName);
            var databaseEntry = options.TranslationsDatabase ? zip.GetEntry(DatabaseName) : null;
            // The database is extracted and validated before anything is saved, so a bad database
            // throws before settings or rules have changed.
            if (databaseEntry is not null)
            {
                databaseEntry.ExtractToFile(databaseFile);
                TranslationStore.ValidateTranslationBackup(databaseFile);
            }

            var pluginSettingsImported = false;
            var userSettings = 0;
            var userSettingsSkipped = 0;
            ImportDatabaseResult database = default;
            var assetFiles = 0;
            var assetFilesRemoved = 0;

            if (options.PluginSettings)
            {
                var configuration = ReadJsonEntry<PluginConfiguration>(zip, PluginConfigName);
                // A missing plugin-config entry is skipped silently; when the entry is present,
                // the imported configuration replaces currentConfiguration so the user-rule and
                // database steps below filter against the new language list.
                if (configuration is not null)
                {
                    saveConfiguration(configuration);
                    pluginSettingsImported = true;
                    currentConfiguration = configuration;
                }
            }

            if (options.UserSettings)
            {
                var existingUsers = GetExistingUserIds();
                foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(UserRulesPrefix, StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                {
                    var backup = ReadJsonEntry<BackupUserRules>(entry);
                    // Uses the id inside the JSON when present, else the entry's file name, so
                    // "user-rules/ABC….json" with no UserId still maps to a user.
                    var userId = NormalizeUserId(backup?.UserId ?? Path.GetFileNameWithoutExtension(entry.FullName));
                    // An entry is counted as skipped when its id cannot be normalized, when no
                    // such user exists on this server, or when its rules are missing.
                    if (userId is null || !existingUsers.Contains(userId) || backup?.Rules is null)
                    {
                        userSettingsSkipped++;
                        continue;
                    }

                    _store.SaveUserRules(userId, UserRulesNormalizer.Normalize(backup.Rules, currentConfiguration.Languages));
                    userSettings++;
                }
            }

            if (databaseEntry is not null)
            {
                // The import only keeps data whose item id matches an item still in the library
                // and whose language appears in the current configuration.
                database = _store.ImportTranslationDatabase(databaseFile, GetLiveItemIds(), GetAllowedLanguages(currentConfiguration));
            }

            if (options.DownloadedAssets)
            {
                assetFiles = ImportAssetFiles(zip);
                // Runs after the asset files are extracted, so files not referenced by the
                // just-imported database are removed by the store.
                assetFilesRemoved = _store.CleanupUnreferencedAssetFiles();
            }

            return new BackupImportResult(pluginSettingsImported, userSettings, userSettingsSkipped, database.Facts, database.Translations, database.Assets, database.Genres, assetFiles, assetFilesRemoved, [], false);
        }
        finally
        {
            TryDeleteDirectory(dir);
        }
    }

    /// <summary>
    /// Reports how many user-rule entries the archive holds, whether one matches the current user
    /// and their ids, without changing anything.
    /// </summary>
    public UserBackupInspectResult InspectUserImport(Stream stream, string currentUserId)
    {
        var dir = CreateTempDir();
        try
        {
            var archive = Path.Combine(dir, "import.zip");
            using (var fs = File.Create(archive))
            {
                stream.CopyTo(fs);
            }

            using var zip = ZipFile.OpenRead(archive);
            ValidateManifest(zip);
            var ids = GetUserRuleIds(zip);
            var current = NormalizeUserId(currentUserId) ?? currentUserId;
            return new UserBackupInspectResult(ids.Length, ids.Contains(current, StringComparer.OrdinalIgnoreCase), ids);
        }
        finally
        {
            TryDeleteDirectory(dir);
        }
    }

    public BackupImportResult ImportUser(Stream stream, string currentUserId, string selectedSourceUserId)
    {
        var dir = CreateTempDir();
        try
        {
            var archive = Path.Combine(dir, "import.zip");
            using (var fs = File.Create(archive))
            {
                stream.CopyTo(fs);
            }

            using var zip = ZipFile.OpenRead(archive);
            ValidateManifest(zip);
            var current = NormalizeUserId(currentUserId) ?? currentUserId;
            var userIds = GetUserRuleIds(zip);
            if (userIds.Length == 0)
            {
                return new BackupImportResult(false, 0, 0, 0, 0, 0, 0, 0, 0, [], false);
            }

            // An entry for the caller's own id takes precedence, and the selected source id is
            // only consulted when there is none.
            var sourceId = userIds.FirstOrDefault(id => id.Equals(current, StringComparison.OrdinalIgnoreCase));
            if (sourceId is null && !string.IsNullOrWhiteSpace(selectedSourceUserId))
            {
                var selected = NormalizeUserId(selectedSourceUserId) ?? selectedSourceUserId.Trim();
                sourceId = userIds.FirstOrDefault(id => id.Equals(selected, StringComparison.OrdinalIgnoreCase));
            }

            if (sourceId is null)
            {
                // The final true flag together with the id list tells the caller that a source
                // user must be chosen before importing.
                return new BackupImportResult(false, 0, 0, 0, 0, 0, 0, 0, 0, userIds, true);
            }

            var backup = ReadJsonEntry<BackupUserRules>(zip, UserRulesPrefix + sourceId + ".json");
            if (backup?.Rules is null)
            {
                return new BackupImportResult(false, 0, 0, 0, 0, 0, 0, 0, 0, [], false);
            }

            // Rules from whichever source entry was chosen are always stored under the current
            // user's id, normalized against the running plugin's languages.
            _store.SaveUserRules(current, UserRulesNormalizer.Normalize(backup.Rules, Plugin.Instance?.Configuration.Languages));
            return new BackupImportResult(false, 1, 0, 0, 0, 0, 0, 0, 0, [], false);
        }
        finally
        {
            TryDeleteDirectory(dir);
        }
    }

    public int CleanupUnreferencedAssetFiles()
        => _store.CleanupUnreferencedAssetFiles();

    private void AddAssets(ZipArchive zip)
    {
        if (!Directory.Exists(_store.AssetsDirectory))
        {
            return;
        }

        // Relative paths are rewritten with '/' so entries are portable between Windows and Unix;
        // assets are stored uncompressed.
        foreach (var file in Directory.EnumerateFiles(_store.AssetsDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(_store.AssetsDirectory, file).Replace('\\', '/');
            zip.CreateEntryFromFile(file, AssetsPrefix + relativePath, CompressionLevel.NoCompression);
        }
    }

    private int ImportAssetFiles(ZipArchive zip)
    {
        var count = 0;
        Directory.CreateDirectory(_store.AssetsDirectory);
        // The trailing separator makes the prefix check below reject sibling folders such as
        // "assets2" that share the same leading text.
        var root = Path.GetFullPath(_store.AssetsDirectory) + Path.DirectorySeparatorChar;
        // Entries ending in "/" are directory entries and have no content to extract.
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(AssetsPrefix, StringComparison.OrdinalIgnoreCase) && !e.FullName.EndsWith("/", StringComparison.Ordinal)))
        {
            var relativePath = entry.FullName[AssetsPrefix.Length..].Replace('/', Path.DirectorySeparatorChar);
            var destination = Path.GetFullPath(Path.Combine(_store.AssetsDirectory, relativePath));
            // An entry such as "assets/../x.png" resolves outside the asset root and is skipped
            // without being counted.
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Existing files with the same path are overwritten.
            entry.ExtractToFile(destination, true);
            count++;
        }

        return count;
    }

    private HashSet<string> GetLiveItemIds()
        => _libraryManager.GetItemList(new InternalItemsQuery { Recursive = true })
            .Select(item => TranslationStore.ToItemId32(item.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The "N" format gives 32 lowercase hex digits without hyphens, the same form NormalizeUserId
    /// produces.
    /// </summary>
    private HashSet<string> GetExistingUserIds()
        => _userManager.GetUsersIds().Select(id => id.ToString("N")).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static HashSet<string> GetAllowedLanguages(PluginConfiguration configuration)
        => (configuration.Languages ?? []).Where(l => !string.IsNullOrWhiteSpace(l)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ids come from entry file names, not from the JSON, and are deduplicated and sorted
    /// case-insensitively.
    /// </summary>
    private static string[] GetUserRuleIds(ZipArchive zip)
        => zip.Entries
            .Where(e => e.FullName.StartsWith(UserRulesPrefix, StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .Select(e => NormalizeUserId(Path.GetFileNameWithoutExtension(e.FullName)))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Example: " 3F2504E0-4F89-11D3-9A0C-0305E82C3301 " becomes
    /// "3f2504e04f8911d39a0c0305e82c3301"; null, empty or non-hex input returns null.
    /// </summary>
    private static string? NormalizeUserId(string? userId)
    {
        userId = (userId ?? string.Empty).Trim();
        if (Guid.TryParse(userId, out var guid))
        {
            return guid.ToString("N");
        }

        return userId.Length == 32 && userId.All(Uri.IsHexDigit) ? userId.ToLowerInvariant() : null;
    }

    private static void AddJson<T>(ZipArchive zip, string path, T value, CompressionLevel compressionLevel = CompressionLevel.Optimal)
    {
        using var stream = zip.CreateEntry(path, compressionLevel).Open();
        JsonSerializer.Serialize(stream, value, new JsonSerializerOptions { WriteIndented = true });
    }

    private static T? ReadJsonEntry<T>(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path);
        return entry is null ? default : ReadJsonEntry<T>(entry);
    }

    private static T? ReadJsonEntry<T>(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // Property names are matched case-insensitively so hand-edited JSON with different casing
        // still loads.
        return JsonSerializer.Deserialize<T>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>
    /// Only the format string is checked; the manifest version and component list are not read.
    /// </summary>
    private static void ValidateManifest(ZipArchive zip)
    {
        var manifest = ReadJsonEntry<BackupManifest>(zip, ManifestName);
        if (manifest is null || !manifest.Format.Equals("Jellyfin.Plugin.Multilang.Export", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("This is not a Multilang export file.");
        }
    }

    private static string CreateTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "multilang-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Failures during cleanup are swallowed so they neither hide the method's result nor replace
    /// an exception already in flight.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// The positional order matters: ExportUserRules passes (false, true, false, false) to select only
/// user settings.
/// </summary>
public sealed record BackupExportOptions(bool PluginSettings, bool UserSettings, bool TranslationsDatabase, bool DownloadedAssets);
