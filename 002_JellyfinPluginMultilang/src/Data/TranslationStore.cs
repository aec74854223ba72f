/*
 * Stores the plugin's per-item TMDB facts, translated text, artwork references, genre names, fetch
 * bookkeeping and per-user rules in one SQLite file under the server data path. Downloaded artwork
 * files live in an assets folder beside that file. Each call opens its own unpooled connection,
 * and the write helpers accept an optional transaction so SaveMetadata and SaveArtwork can group
 * several upserts into one commit. Cleanup methods prune rows for items that have left the library
 * or for languages that are no longer configured, then delete asset files that no row references.
 * Refresh and maintenance work share slots from a pair of semaphores, and export and import move
 * the tables through a separate SQLite file stamped with user_version 1.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.Multilang.Services.Providers;
using Jellyfin.Plugin.Multilang.Services.Refresh;
using MediaBrowser.Common.Configuration;
using Microsoft.Data.Sqlite;

namespace Jellyfin.Plugin.Multilang.Data;

/// <summary>
/// The constructor creates the directories and schema before any query runs, and it registers the
/// instance on Plugin.Instance when one exists. After that, every method works against the database
/// file and the assets folder only.
/// </summary>
public sealed class TranslationStore
{
    /// <summary>
    /// Locally stored artwork is recorded with this URL prefix in assets.path. The SQL filters
    /// match the lowercase form '/multilang/assets/%' against path_low.
    /// </summary>
    public const string LocalAssetUrlPrefix = "/Multilang/Assets/";
    private readonly string _dataDir;
    private readonly string _assetsDir;
    private readonly string _dbPath;
    /// <summary>
    /// A gate that only one caller may pass while claiming refresh slots. Without it, two
    /// maintenance callers could each take some of the slots and then wait on each other forever.
    /// </summary>
    private readonly SemaphoreSlim _maintenance = new(1, 1);
    /// <summary>
    /// A counting pool of RefreshConcurrency slots. A refresh holds one slot and maintenance holds
    /// all of them, so maintenance runs only when no refresh is active.
    /// </summary>
    private readonly SemaphoreSlim _refreshSlots = new(MultilangConstants.RefreshConcurrency, MultilangConstants.RefreshConcurrency);
    /// <summary>
    /// Idempotent schema that Initialize runs on every start. The scan_state table is limited to
    /// the single row id = 1 by its CHECK constraint, and that row is seeded with 0 so later reads
    /// always find it.
    /// </summary>
    private const string SchemaSql = @"
CREATE TABLE IF NOT EXISTS facts (
  item_id TEXT PRIMARY KEY,
  tmdb_id TEXT NOT NULL,
  kind TEXT NOT NULL,
  original_title TEXT NOT NULL DEFAULT '',
  original_language TEXT NOT NULL DEFAULT '',
  original_language_all TEXT NOT NULL DEFAULT '',
  origin_countries_json TEXT NOT NULL DEFAULT '[]',
  production_countries_json TEXT NOT NULL DEFAULT '[]',
  spoken_languages_json TEXT NOT NULL DEFAULT '[]',
  audio_track_language TEXT NOT NULL DEFAULT '',
  genre_tmdb_ids_json TEXT NOT NULL DEFAULT '[]',
  missing_checked_at INTEGER NOT NULL DEFAULT 0,
  full_checked_at INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_facts_tmdb ON facts(tmdb_id);
CREATE INDEX IF NOT EXISTS idx_facts_kind ON facts(kind);
CREATE INDEX IF NOT EXISTS idx_facts_missing ON facts(missing_checked_at);
CREATE INDEX IF NOT EXISTS idx_facts_full ON facts(full_checked_at);

CREATE TABLE IF NOT EXISTS translations (
  item_id TEXT NOT NULL,
  lang TEXT NOT NULL,
  field TEXT NOT NULL,
  text TEXT NOT NULL,
  PRIMARY KEY (item_id, lang, field)
);
CREATE INDEX IF NOT EXISTS idx_translations_item ON translations(item_id);

CREATE TABLE IF NOT EXISTS assets (
  item_id TEXT NOT NULL,
  lang TEXT NOT NULL,
  kind TEXT NOT NULL,
  path TEXT NOT NULL,
  path_low TEXT NOT NULL DEFAULT '',
  source_url TEXT NOT NULL DEFAULT '',
  provider TEXT NOT NULL DEFAULT '',
  updated_at INTEGER NOT NULL,
  PRIMARY KEY (item_id, lang, kind)
);
CREATE INDEX IF NOT EXISTS idx_assets_item ON assets(item_id);

CREATE TABLE IF NOT EXISTS fetch_state (
  item_id TEXT NOT NULL,
  source TEXT NOT NULL,
  scope TEXT NOT NULL,
  checked_at INTEGER NOT NULL,
  complete INTEGER NOT NULL,
  PRIMARY KEY (item_id, source)
);

CREATE TABLE IF NOT EXISTS genres (
  tmdb_id INTEGER NOT NULL,
  media TEXT NOT NULL,
  lang TEXT NOT NULL,
  name TEXT NOT NULL,
  name_norm TEXT NOT NULL,
  PRIMARY KEY (tmdb_id, media, lang)
);
CREATE INDEX IF NOT EXISTS idx_genres_media_lang ON genres(media, lang);
CREATE INDEX IF NOT EXISTS idx_genres_name ON genres(name_norm, media, lang);

CREATE TABLE IF NOT EXISTS user_rules (
  user_id TEXT PRIMARY KEY,
  rules_json TEXT NOT NULL,
  updated_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS user_display_langs (
  user_id TEXT PRIMARY KEY,
  langs_json TEXT NOT NULL,
  updated_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS scan_state (
  id INTEGER PRIMARY KEY CHECK (id = 1),
  last_scan_started INTEGER NOT NULL DEFAULT 0
);
INSERT OR IGNORE INTO scan_state(id, last_scan_started) VALUES (1, 0);
";

    /// <summary>
    /// Returns every item_id in facts in a case-insensitive set, so callers can test membership
    /// without matching the stored casing.
    /// </summary>
    public HashSet<string> GetTrackedItemIds()
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT item_id FROM facts;";
        using var reader = cmd.ExecuteReader();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }
        return ids;
    }

    /// <summary>
    /// Removes every trace of items whose id is not in liveItemIds, inside one transaction. An
    /// empty set therefore deletes all tracked items.
    /// </summary>
    public void CleanupNotInLibrary(IReadOnlySet<string> liveItemIds)
    {
        using var con = Open();
        con.Open();
        using var tx = con.BeginTransaction();
        using var select = con.CreateCommand();
        select.Transaction = tx;
        select.CommandText = "SELECT item_id FROM facts;";
        // The stale ids are gathered into a list first, and the reader is closed before the
        // deletes start, so the deletes never run while the select is still open on the same
        // connection.
        using var reader = select.ExecuteReader();
        var stale = new List<string>();
        while (reader.Read())
        {
            var id = reader.GetString(0);
            if (!liveItemIds.Contains(id))
            {
                stale.Add(id);
            }
        }
        reader.Close();

        // Each stale id is removed from four tables with one batched command. The genres and user
        // tables are not keyed by item and are left alone.
        foreach (var id in stale)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
DELETE FROM facts WHERE item_id = $item_id;
DELETE FROM translations WHERE item_id = $item_id;
DELETE FROM assets WHERE item_id = $item_id;
DELETE FROM fetch_state WHERE item_id = $item_id;";
            cmd.Parameters.AddWithValue("$item_id", id);
            cmd.ExecuteNonQuery();
        }
        // Nothing is removed unless the whole loop finishes. An exception before this line
        // disposes the transaction uncommitted, which rolls it back.
        tx.Commit();
    }

    /// <summary>
    /// Runs library cleanup first, then drops data for languages outside the configured set, then
    /// either keeps or converts local artwork, and finally removes orphaned files. The returned
    /// counts cover translations, assets (deleted plus converted), genres and deleted files.
    /// </summary>
    public LocalCleanupResult CleanupForConfiguration(IReadOnlySet<string> liveItemIds, IEnumerable<string> allowedLanguages, bool localAssetStorage)
    {
        CleanupNotInLibrary(liveItemIds);
        // Blank entries are dropped and the rest are trimmed, then "Original" is always added so
        // copied original-language text survives. Duplicates are removed case-insensitively, so ["
        // de ", "DE", ""] becomes ["de", "Original"].
        var allowed = allowedLanguages
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l => l.Trim())
            .Append("Original")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        using (var con = Open())
        {
            con.Open();
            using var cmd = con.CreateCommand();
            // The allowed list always contains "Original", so the IN list below is never empty.
            var placeholders = AddParams(cmd, allowed, "$lang");
            // The source value looks like "metadata:de". The prefix "metadata:" has 9 characters,
            // so the 1-based substr(source, 10) yields "de", and the state row is dropped when
            // that language is no longer allowed.
            cmd.CommandText = $"DELETE FROM fetch_state WHERE source LIKE 'metadata:%' AND substr(source, 10) NOT IN ({placeholders});";
            cmd.ExecuteNonQuery();
        }
        var translationRows = DeleteRowsOutsideLanguages("translations", allowed);
        var genreRows = DeleteRowsOutsideLanguages("genres", allowed);
        var assetRows = DeleteRowsOutsideLanguages("assets", allowed);
        // When local storage is turned off, local asset rows are rewritten to their source URLs or
        // removed. Their files then become unreferenced and are deleted by the next step.
        var switchedAssets = localAssetStorage ? 0 : SwitchLocalAssetsToUrls();
        // This must run after every row change above, because it keeps only the files still named
        // by assets.path.
        var assetFiles = CleanupUnreferencedAssetFiles();
        return new LocalCleanupResult(translationRows, assetRows + switchedAssets, genreRows, assetFiles);
    }

    /// <summary>
    /// Deletes rows in the given table whose lang is not in the list. The table name is spliced
    /// into the SQL, so only the fixed table names passed by CleanupForConfiguration belong here.
    /// </summary>
    private int DeleteRowsOutsideLanguages(string table, IReadOnlyList<string> allowedLanguages)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        var placeholders = AddParams(cmd, allowedLanguages, "$lang");
        // Each language becomes its own parameter, for example "lang NOT IN ($lang0,$lang1)" for
        // two languages.
        cmd.CommandText = $"DELETE FROM {table} WHERE lang NOT IN ({placeholders});";
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Converts local artwork rows back to remote references and returns how many local rows had no
    /// URL and were deleted.
    /// </summary>
    private int SwitchLocalAssetsToUrls()
    {
        using var con = Open();
        con.Open();
        using var tx = con.BeginTransaction();
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // The statements run in this order. First, rows with a recorded source_url are pointed
        // back at that URL, which takes them out of the local pattern. The remaining local rows
        // have no URL, so for their items the artwork fetch state is cleared and
        // missing_checked_at is reset to 0, which marks them to be fetched again.
        cmd.CommandText = @"UPDATE assets SET path = source_url, path_low = lower(source_url)
WHERE path_low LIKE '/multilang/assets/%' AND source_url <> '';
DELETE FROM fetch_state WHERE source LIKE 'artwork:%' AND item_id IN
(SELECT item_id FROM assets WHERE path_low LIKE '/multilang/assets/%');
UPDATE facts SET missing_checked_at = 0 WHERE item_id IN
(SELECT item_id FROM assets WHERE path_low LIKE '/multilang/assets/%');";
        cmd.ExecuteNonQuery();
        // Only local rows without a source URL are still matched here, and this count is what the
        // method returns.
        cmd.CommandText = "DELETE FROM assets WHERE path_low LIKE '/multilang/assets/%';";
        var removed = cmd.ExecuteNonQuery();
        tx.Commit();
        return removed;
    }

    /// <summary>
    /// Deletes files under the assets folder that no assets row points to, then removes any
    /// directories left empty, and returns the number of files deleted. If the folder does not
    /// exist, it returns 0.
    /// </summary>
    public int CleanupUnreferencedAssetFiles()
    {
        if (!Directory.Exists(_assetsDir))
        {
            return 0;
        }

        // The set holds the full normalized paths of referenced files. Full paths are compared
        // case-insensitively against each file found on disk.
        var referenced = GetReferencedLocalAssetPaths();
        var deleted = 0;
        foreach (var file in Directory.EnumerateFiles(_assetsDir, "*", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(file);
            if (!referenced.Contains(full))
            {
                File.Delete(file);
                deleted++;
            }
        }

        // Directories are visited longest path first, so children come before their parents. A
        // parent emptied by removing its last child directory is then removed in the same pass.
        foreach (var directory in Directory.EnumerateDirectories(_assetsDir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }

        return deleted;
    }

    /// <summary>
    /// Reads every assets.path and keeps only those that resolve to a file inside the assets
    /// folder. Remote URLs and rejected paths are skipped.
    /// </summary>
    private HashSet<string> GetReferencedLocalAssetPaths()
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT path FROM assets;";
        using var reader = cmd.ExecuteReader();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var path = reader.GetString(0);
            if (TryNormalizeLocalAssetPath(path, out var full))
            {
                paths.Add(full);
            }
        }
        return paths;
    }

    public bool TryNormalizeLocalAssetPath(string path, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var relative = path;
        // The prefix test comes first because a value starting with '/' is also a rooted path and
        // would otherwise be rejected below. A relative value without the prefix is taken as
        // relative to the assets folder.
        if (relative.StartsWith(LocalAssetUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            relative = relative[LocalAssetUrlPrefix.Length..];
        }
        else if (Uri.TryCreate(relative, UriKind.Absolute, out _) || Path.IsPathRooted(relative))
        {
            return false;
        }

        // GetFullPath resolves any ".." segments before the containment check, so a path like
        // "a/../../db" is caught after it is resolved.
        var full = Path.GetFullPath(Path.Combine(_assetsDir, relative));
        // The trailing separator keeps a sibling folder such as "assets2" from passing the prefix
        // test.
        var prefix = Path.GetFullPath(_assetsDir) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        fullPath = full;
        return true;
    }

    /// <summary>
    /// A refresh claims a single slot, so up to RefreshConcurrency refreshes can run at once.
    /// </summary>
    public Task<IDisposable> EnterRefreshAsync(CancellationToken ct) => EnterAsync(1, ct);

    /// <summary>
    /// Maintenance claims every slot, so it waits for running refreshes to finish and blocks new
    /// ones until the lease is disposed.
    /// </summary>
    public Task<IDisposable> EnterMaintenanceAsync(CancellationToken ct) => EnterAsync(MultilangConstants.RefreshConcurrency, ct);

    /// <summary>
    /// Claims the given number of slots while holding the gate, and returns a lease that releases
    /// exactly that number when disposed. The caller must dispose the lease.
    /// </summary>
    private async Task<IDisposable> EnterAsync(int slots, CancellationToken ct)
    {
        // Refresh callers pass through the gate too. While maintenance is collecting slots, new
        // refreshes queue behind it instead of taking freed slots first.
        await _maintenance.WaitAsync(ct).ConfigureAwait(false);
        var acquired = 0;
        try
        {
            while (acquired < slots)
            {
                // Slots are taken one at a time. A cancellation midway leaves acquired counting
                // only the slots actually held.
                await _refreshSlots.WaitAsync(ct).ConfigureAwait(false);
                acquired++;
            }
            return new MaintenanceLease(_refreshSlots, slots);
        }
        catch
        {
            // If waiting fails or is cancelled, the slots already taken are returned so the pool
            // does not shrink. With four slots and cancellation after two, two are released.
            if (acquired > 0)
            {
                _refreshSlots.Release(acquired);
            }
            throw;
        }
        finally
        {
            // The gate is released on every path, success included. The lease keeps the slots, not
            // the gate, so the next caller can start queuing.
            _maintenance.Release();
        }
    }

    /// <summary>
    /// Returns its slot count to the pool on Dispose. A second Dispose would release the slots
    /// again.
    /// </summary>
    private sealed class MaintenanceLease(SemaphoreSlim semaphore, int slots) : IDisposable
    {
        public void Dispose() => semaphore.Release(slots);
    }

    /// <summary>
    /// Places the data under &lt;DataPath&gt;/multilang, with the database in translations.sqlite
    /// and artwork in an assets subfolder. Both folders are created before Initialize opens the
    /// database.
    /// </summary>
    public TranslationStore(IApplicationPaths appPaths)
    {
        _dataDir = Path.Combine(appPaths.DataPath, "multilang");
        _assetsDir = Path.Combine(_dataDir, "assets");
        Directory.CreateDirectory(_dataDir);
        Directory.CreateDirectory(_assetsDir);
        _dbPath = Path.Combine(_dataDir, "translations.sqlite");
        Initialize();
        // Registers this instance as the plugin's store when the plugin singleton already exists,
        // and otherwise skips the registration.
        var plugin = Plugin.Instance;
        if (plugin is not null)
        {
            plugin.Store = this;
        }
    }

    public string DataDirectory => _dataDir;
    public string AssetsDirectory => _assetsDir;
    public string DatabasePath => _dbPath;

    /// <summary>
    /// Formats a Guid as 32 lowercase hex digits without hyphens, which is the form used for
    /// item_id throughout the tables.
    /// </summary>
    public static string ToItemId32(Guid id) => id.ToString("N", CultureInfo.InvariantCulture).ToLowerInvariant();

    /// <summary>
    /// Current UTC time in whole seconds since the Unix epoch. This is the unit used by every *_at
    /// and checked_at column.
    /// </summary>
    public static long NowUnixUtc() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Blank entries are removed and later duplicates are dropped case-insensitively before
    /// serializing, so ["US", "us", ""] is stored as ["US"].
    /// </summary>
    public static string JsonArray(IEnumerable<string> values) =>
        JsonSerializer.Serialize(values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());

    /// <summary>
    /// The connection is returned unopened, so callers must call Open. Pooling is off, so disposing
    /// each connection closes the file handle.
    /// </summary>
    public SqliteConnection Open() => new($"Data Source={_dbPath};Pooling=False");

    /// <summary>
    /// Runs on every start. It turns on WAL journaling and applies the idempotent schema, then adds
    /// any missing asset columns, backfills URLs and creates the collection table.
    /// </summary>
    private void Initialize()
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL;";
        cmd.ExecuteNonQuery();
        cmd.CommandText = SchemaSql;
        cmd.ExecuteNonQuery();
        // CREATE TABLE IF NOT EXISTS leaves an existing assets table unchanged, so these columns
        // are added separately when that table lacks them.
        EnsureColumn(con, "assets", "path_low", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "assets", "source_url", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "assets", "provider", "TEXT NOT NULL DEFAULT ''");
        // Rows whose path is already an http(s) URL, but whose source_url is empty, get the path
        // copied in. SwitchLocalAssetsToUrls relies on source_url being filled.
        cmd.CommandText = "UPDATE assets SET source_url = path WHERE source_url = '' AND (path_low LIKE 'https://%' OR path_low LIKE 'http://%');";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS collection_movies (item_id TEXT PRIMARY KEY, collection_tmdb_id TEXT NOT NULL);";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Empties every data table in one transaction and puts the scan marker back to 0, then deletes
    /// and recreates the assets folder, so no files remain.
    /// </summary>
    public void ResetAll()
    {
        using var con = Open();
        con.Open();
        using var tx = con.BeginTransaction();
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM facts; DELETE FROM translations; DELETE FROM assets; DELETE FROM fetch_state; DELETE FROM genres; DELETE FROM user_rules; DELETE FROM user_display_langs; UPDATE scan_state SET last_scan_started = 0;";
        cmd.ExecuteNonQuery();
        tx.Commit();
        // The folder is removed recursively only after the row deletes have committed.
        if (Directory.Exists(_assetsDir))
        {
            Directory.Delete(_assetsDir, true);
        }

        Directory.CreateDirectory(_assetsDir);
    }

    /// <summary>
    /// Returns the main database file size and the total size of all asset files, with 0 for
    /// anything missing. WAL side files are not counted.
    /// </summary>
    public (long DatabaseBytes, long AssetBytes) GetStorageUsage() =>
        (File.Exists(_dbPath) ? new FileInfo(_dbPath).Length : 0, DirectorySize(_assetsDir));

    private static long DirectorySize(string path) =>
        Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length) : 0;

    private static void EnsureColumn(SqliteConnection con, string table, string column, string definition)
    {
        using (var probe = con.CreateCommand())
        {
            probe.CommandText = $"PRAGMA table_info({table});";
            using var reader = probe.ExecuteReader();
            while (reader.Read())
            {
                // Index 1 of a table_info row is the column name.
                if (reader.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        using var cmd = con.CreateCommand();
        cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the stored scan start time, or 0 when the scalar is not a long (for example when no
    /// row exists).
    /// </summary>
    public long GetLastScanStarted()
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT last_scan_started FROM scan_state WHERE id = 1;";
        return cmd.ExecuteScalar() is long v ? v : 0;
    }

    /// <summary>
    /// Upserts the single scan_state row, so it works even if the seeded row is missing.
    /// </summary>
    public void SetLastScanStarted(long value)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
INSERT INTO scan_state(id, last_scan_started)
VALUES(1, $value)
ON CONFLICT(id) DO UPDATE SET last_scan_started = excluded.last_scan_started;";
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reports whether the item has a facts row and its two check times. A missing row gives
    /// (false, 0, 0).
    /// </summary>
    public FactsStatus GetFactsStatus(string itemId)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT missing_checked_at, full_checked_at FROM facts WHERE item_id = $item_id;";
        cmd.Parameters.AddWithValue("$item_id", itemId);
        using var reader = cmd.ExecuteReader();
        return reader.Read()
            ? new FactsStatus(true, reader.GetInt64(0), reader.GetInt64(1))
            : new FactsStatus(false, 0, 0);
    }

    /// <summary>
    /// Returns which of the given ids already have facts rows. Blank ids are dropped and duplicates
    /// collapse case-insensitively, and an empty input returns an empty set without touching the
    /// database.
    /// </summary>
    public HashSet<string> GetExistingFactsItemIds(IEnumerable<string> itemIds)
    {
        // Each distinct id becomes one SQL parameter, so the number of ids is bounded by SQLite's
        // parameter limit.
        var ids = itemIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ids.Length == 0)
        {
            return result;
        }

        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        var placeholders = AddParams(cmd, ids, "$id");
        cmd.CommandText = $"SELECT item_id FROM facts WHERE item_id IN ({placeholders});";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(reader.GetString(0));
        }

        return result;
    }

    /// <summary>
    /// Writes the full metadata row for an item, inside the given transaction or its own. Passing 0
    /// for fullCheckedAt keeps the stored full-check time.
    /// </summary>
    public void UpsertFacts(
        RefreshItemInfo item,
        TmdbMetadata metadata,
        long missingCheckedAt,
        long fullCheckedAt,
        SqliteTransaction? transaction = null)
    {
        Write(transaction, tx =>
        {
            using var cmd = tx.Connection!.CreateCommand();
            cmd.Transaction = tx;
            // missing_checked_at is always overwritten, but full_checked_at changes only when the
            // new value is above 0. A stored full time of 900 followed by a call with full 0 keeps
            // 900, while a call with full 1200 stores 1200.
            cmd.CommandText = @"
INSERT INTO facts(
  item_id, tmdb_id, kind, original_title, original_language, original_language_all,
  origin_countries_json, production_countries_json, spoken_languages_json, audio_track_language,
  genre_tmdb_ids_json, missing_checked_at, full_checked_at)
VALUES(
  $item_id, $tmdb_id, $kind, $original_title, $original_language, $original_language_all,
  $origin_countries_json, $production_countries_json, $spoken_languages_json, $audio_track_language,
  $genre_tmdb_ids_json, $missing_checked_at, $full_checked_at)
ON CONFLICT(item_id) DO UPDATE SET
  tmdb_id = excluded.tmdb_id,
  kind = excluded.kind,
  original_title = excluded.original_title,
  original_language = excluded.original_language,
  original_language_all = excluded.original_language_all,
  origin_countries_json = excluded.origin_countries_json,
  production_countries_json = excluded.production_countries_json,
  spoken_languages_json = excluded.spoken_languages_json,
  audio_track_language = excluded.audio_track_language,
  genre_tmdb_ids_json = excluded.genre_tmdb_ids_json,
  missing_checked_at = excluded.missing_checked_at,
  full_checked_at = CASE WHEN excluded.full_checked_at > 0 THEN excluded.full_checked_at ELSE facts.full_checked_at END;";
            cmd.Parameters.AddWithValue("$item_id", item.ItemId);
            cmd.Parameters.AddWithValue("$tmdb_id", item.TmdbId);
            cmd.Parameters.AddWithValue("$kind", item.Kind);
            cmd.Parameters.AddWithValue("$original_title", metadata.OriginalTitle);
            cmd.Parameters.AddWithValue("$original_language", metadata.OriginalLanguage);
            cmd.Parameters.AddWithValue("$original_language_all", metadata.OriginalLanguage);
            cmd.Parameters.AddWithValue("$origin_countries_json", JsonArray(metadata.OriginCountries));
            cmd.Parameters.AddWithValue("$production_countries_json", JsonArray(metadata.ProductionCountries));
            cmd.Parameters.AddWithValue("$spoken_languages_json", JsonArray(metadata.SpokenLanguages));
            // A null audio language is stored as an empty string to satisfy the NOT NULL column.
            cmd.Parameters.AddWithValue("$audio_track_language", item.AudioLanguage ?? string.Empty);
            // Genre ids are serialized as given, with no filtering or deduplication as JsonArray
            // would apply.
            cmd.Parameters.AddWithValue("$genre_tmdb_ids_json", JsonSerializer.Serialize(metadata.GenreIds));
            cmd.Parameters.AddWithValue("$missing_checked_at", missingCheckedAt);
            cmd.Parameters.AddWithValue("$full_checked_at", fullCheckedAt);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Records check times when no metadata was found. A new item gets an empty placeholder row,
    /// while an existing row keeps its metadata columns and only its ids, kind and times change.
    /// </summary>
    public void MarkFactsChecked(RefreshItemInfo item, long missingCheckedAt, long fullCheckedAt, SqliteTransaction? transaction = null)
    {
        Write(transaction, tx =>
        {
            using var cmd = tx.Connection!.CreateCommand();
            cmd.Transaction = tx;
            // Placeholder values match the column defaults ('' and '[]'). The same rule as
            // UpsertFacts keeps a previous full_checked_at when 0 is passed.
            cmd.CommandText = @"
INSERT INTO facts(
  item_id, tmdb_id, kind, original_title, original_language, original_language_all,
  origin_countries_json, production_countries_json, spoken_languages_json, audio_track_language,
  genre_tmdb_ids_json, missing_checked_at, full_checked_at)
VALUES(
  $item_id, $tmdb_id, $kind, '', '', '',
  '[]', '[]', '[]', '',
  '[]', $missing_checked_at, $full_checked_at)
ON CONFLICT(item_id) DO UPDATE SET
  tmdb_id = excluded.tmdb_id,
  kind = excluded.kind,
  missing_checked_at = excluded.missing_checked_at,
  full_checked_at = CASE WHEN excluded.full_checked_at > 0 THEN excluded.full_checked_at ELSE facts.full_checked_at END;";
            cmd.Parameters.AddWithValue("$item_id", item.ItemId);
            cmd.Parameters.AddWithValue("$tmdb_id", item.TmdbId);
            cmd.Parameters.AddWithValue("$kind", item.Kind);
            cmd.Parameters.AddWithValue("$missing_checked_at", missingCheckedAt);
            cmd.Parameters.AddWithValue("$full_checked_at", fullCheckedAt);
            cmd.ExecuteNonQuery();
            // Only items of kind "movie" get a collection_movies row. Other kinds skip this block.
            if (item.Kind == "movie")
            {
                // The movie's TMDB collection, for rules that do not trust TMDB collections.
                using var member = tx.Connection!.CreateCommand();
                member.Transaction = tx;
                // INSERT OR REPLACE keyed by item_id, so each movie is listed under exactly one
                // collection, its latest. A movie without a collection is stored with an empty
                // string.
                member.CommandText = "INSERT OR REPLACE INTO collection_movies(item_id, collection_tmdb_id) VALUES($item_id, $collection);";
                member.Parameters.AddWithValue("$item_id", item.ItemId);
                member.Parameters.AddWithValue("$collection", item.CollectionTmdbId ?? string.Empty);
                member.ExecuteNonQuery();
            }
        });
    }

    /// <summary>Item ids of the movies last refreshed as members of a TMDB collection.</summary>
    public string[] GetCollectionMovies(string? collectionTmdbId)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT item_id FROM collection_movies WHERE collection_tmdb_id = $collection;";
        // A null id becomes '', which returns the movies recorded with no collection.
        cmd.Parameters.AddWithValue("$collection", collectionTmdbId ?? string.Empty);
        using var reader = cmd.ExecuteReader();
        var ids = new List<string>();
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }
        return ids.ToArray();
    }

    /// <summary>
    /// Returns the full facts row for one item, or null when none exists.
    /// </summary>
    public FactsData? GetFacts(string itemId)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT item_id, tmdb_id, kind, original_title, original_language, original_language_all,
       origin_countries_json, production_countries_json, spoken_languages_json,
       audio_track_language, genre_tmdb_ids_json, missing_checked_at, full_checked_at
FROM facts
WHERE item_id = $item_id;";
        cmd.Parameters.AddWithValue("$item_id", itemId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadFacts(reader) : null;
    }

    /// <summary>
    /// Loads facts for many items in one query and keys the result by the stored item_id,
    /// case-insensitively. Ids without a row are absent from the result.
    /// </summary>
    public Dictionary<string, FactsData> GetFactsForItems(IEnumerable<string> itemIds)
    {
        var ids = itemIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var result = new Dictionary<string, FactsData>(StringComparer.OrdinalIgnoreCase);
        if (ids.Length == 0)
        {
            return result;
        }

        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        var placeholders = AddParams(cmd, ids, "$id");
        cmd.CommandText = $@"
SELECT item_id, tmdb_id, kind, original_title, original_language, original_language_all,
       origin_countries_json, production_countries_json, spoken_languages_json,
       audio_track_language, genre_tmdb_ids_json, missing_checked_at, full_checked_at
FROM facts
WHERE item_id IN ({placeholders});";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var facts = ReadFacts(reader);
            result[facts.ItemId] = facts;
        }
        return result;
    }

    /// <summary>
    /// Column order must match the SELECT lists in GetFacts and GetFactsForItems, since values are
    /// read by position.
    /// </summary>
    private static FactsData ReadFacts(SqliteDataReader reader) =>
        new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7),
            reader.GetString(8), reader.GetString(9), reader.GetString(10), reader.GetInt64(11), reader.GetInt64(12));

    /// <summary>
    /// Returns an item's translations as anonymous {lang, field, text} objects, sorted by language
    /// and then field.
    /// </summary>
    public object[] GetTranslationsForDebug(string itemId)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT lang, field, text FROM translations WHERE item_id = $item_id ORDER BY lang, field;";
        cmd.Parameters.AddWithValue("$item_id", itemId);
        using var reader = cmd.ExecuteReader();
        var list = new List<object>();
        while (reader.Read())
        {
            list.Add(new { lang = reader.GetString(0), field = reader.GetString(1), text = reader.GetString(2) });
        }
        return list.ToArray();
    }

    /// <summary>
    /// Inserts or replaces the text for one (item, language, field) key.
    /// </summary>
    public void UpsertTranslation(string itemId, string lang, string field, string text, SqliteTransaction? transaction = null)
    {
        Write(transaction, tx =>
        {
            using var cmd = tx.Connection!.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO translations(item_id, lang, field, text)
VALUES($item_id, $lang, $field, $text)
ON CONFLICT(item_id, lang, field) DO UPDATE SET text = excluded.text;";
            cmd.Parameters.AddWithValue("$item_id", itemId);
            cmd.Parameters.AddWithValue("$lang", lang);
            cmd.Parameters.AddWithValue("$field", field);
            cmd.Parameters.AddWithValue("$text", text);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Stores a single asset path for one (item, language, kind) key. The provider column is not
    /// set here, so an existing row keeps its provider.
    /// </summary>
    public void UpsertAsset(string itemId, string lang, string kind, string path, long updatedAt, SqliteTransaction? transaction = null)
    {
        Write(transaction, tx =>
        {
            using var cmd = tx.Connection!.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO assets(item_id, lang, kind, path, path_low, updated_at, source_url)
VALUES($item_id, $lang, $kind, $path, $path_low, $updated_at, $source_url)
ON CONFLICT(item_id, lang, kind) DO UPDATE SET
  path = excluded.path,
  path_low = excluded.path_low,
  source_url = excluded.source_url,
  updated_at = excluded.updated_at;";
            cmd.Parameters.AddWithValue("$item_id", itemId);
            cmd.Parameters.AddWithValue("$lang", lang);
            cmd.Parameters.AddWithValue("$kind", kind);
            cmd.Parameters.AddWithValue("$path", path);
            cmd.Parameters.AddWithValue("$path_low", path.ToLowerInvariant());
            // source_url is filled only when the path is an absolute http or https URL. A local
            // "/Multilang/Assets/…" path stores '', which leaves SwitchLocalAssetsToUrls no URL to
            // fall back to.
            cmd.Parameters.AddWithValue("$source_url", Uri.TryCreate(path, UriKind.Absolute, out var sourceUri) && sourceUri.Scheme is "https" or "http" ? path : "");
            cmd.Parameters.AddWithValue("$updated_at", updatedAt);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Returns the stored path, or null when no row matches.
    /// </summary>
    public string? GetAssetPath(string itemId, string lang, string kind)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT path FROM assets WHERE item_id = $item_id AND lang = $lang AND kind = $kind;";
        cmd.Parameters.AddWithValue("$item_id", itemId);
        cmd.Parameters.AddWithValue("$lang", lang);
        cmd.Parameters.AddWithValue("$kind", kind);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// True when this exact path is recorded for the item under any language or kind.
    /// </summary>
    public bool IsAssetReferenced(string itemId, string path)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM assets WHERE item_id = $item AND path = $path LIMIT 1;";
        cmd.Parameters.AddWithValue("$item", itemId);
        cmd.Parameters.AddWithValue("$path", path);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Stores a localized genre name. Calls with a non-positive id or blank media, language or name
    /// are silently ignored.
    /// </summary>
    public void UpsertGenre(int tmdbId, string media, string lang, string name, SqliteTransaction? transaction = null)
    {
        if (tmdbId <= 0 || string.IsNullOrWhiteSpace(media) || string.IsNullOrWhiteSpace(lang) || string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        Write(transaction, tx =>
        {
            using var cmd = tx.Connection!.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO genres(tmdb_id, media, lang, name, name_norm)
VALUES($tmdb_id, $media, $lang, $name, $name_norm)
ON CONFLICT(tmdb_id, media, lang) DO UPDATE SET
  name = excluded.name,
  name_norm = excluded.name_norm;";
            cmd.Parameters.AddWithValue("$tmdb_id", tmdbId);
            // Media is trimmed and lowercased here and in GetGenres, so " Movie" and "movie" name
            // the same rows.
            cmd.Parameters.AddWithValue("$media", media.Trim().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$lang", lang.Trim());
            cmd.Parameters.AddWithValue("$name", name.Trim());
            // name_norm keeps a lowercase copy of the name for the idx_genres_name lookup index.
            cmd.Parameters.AddWithValue("$name_norm", name.Trim().ToLowerInvariant());
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Returns all genre rows for a media type, ordered by id and then language, or an empty array
    /// for blank media.
    /// </summary>
    public GenreRow[] GetGenres(string media)
    {
        if (string.IsNullOrWhiteSpace(media))
        {
            return [];
        }
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT tmdb_id, media, lang, name
FROM genres
WHERE media = $media
ORDER BY tmdb_id, lang;";
        cmd.Parameters.AddWithValue("$media", media.Trim().ToLowerInvariant());
        using var reader = cmd.ExecuteReader();
        var rows = new List<GenreRow>();
        while (reader.Read())
        {
            rows.Add(new GenreRow(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Builds a genre id to name map for one language, using the fallback in PickGenreName. Ids
    /// whose chosen name is blank are dropped.
    /// </summary>
    public Dictionary<int, string> GetGenreNames(string media, string lang)
    {
        if (string.IsNullOrWhiteSpace(media))
        {
            return new Dictionary<int, string>();
        }
        var rows = GetGenres(media);
        return rows
            .GroupBy(r => r.TmdbId)
            .Select(g => new { Id = g.Key, Name = PickGenreName(g, lang) })
            .Where(g => !string.IsNullOrWhiteSpace(g.Name))
            .ToDictionary(g => g.Id, g => g.Name);
    }

    /// <summary>
    /// Picks a name for one genre id in this order: exact language tag, then its base before '-',
    /// then en-US, then en, then the first row. For "pt-BR" it tries pt-BR, pt, en-US, en, and
    /// finally the alphabetically first stored language.
    /// </summary>
    private static string PickGenreName(IEnumerable<GenreRow> rows, string lang)
    {
        var all = rows.ToArray();
        var requested = (lang ?? string.Empty).Trim();
        // "pt-BR" gives "pt". A blank language gives an empty base, and the base step is skipped.
        var requestedBase = requested.Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return all.FirstOrDefault(r => r.Lang.Equals(requested, StringComparison.OrdinalIgnoreCase)).Name
            ?? all.FirstOrDefault(r => !string.IsNullOrWhiteSpace(requestedBase) && r.Lang.Equals(requestedBase, StringComparison.OrdinalIgnoreCase)).Name
            ?? all.FirstOrDefault(r => r.Lang.Equals("en-US", StringComparison.OrdinalIgnoreCase)).Name
            ?? all.FirstOrDefault(r => r.Lang.Equals("en", StringComparison.OrdinalIgnoreCase)).Name
            ?? all.FirstOrDefault().Name;
    }

    /// <summary>
    /// Loads translations as item → language → field → text, with every level case-insensitive.
    /// Items without rows are absent, and empty id or language lists return an empty map without a
    /// query.
    /// </summary>
    public Dictionary<string, Dictionary<string, Dictionary<string, string>>> GetTranslations(IEnumerable<string> itemIds, IEnumerable<string> languages)
    {
        var ids = itemIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var langs = languages.Where(l => !string.IsNullOrWhiteSpace(l)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var result = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        if (ids.Length == 0 || langs.Length == 0)
        {
            return result;
        }

        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        // The two lists use different parameter prefixes ($id, $lang) so their numbered names do
        // not collide in one command.
        var idPlaceholders = AddParams(cmd, ids, "$id");
        var langPlaceholders = AddParams(cmd, langs, "$lang");
        cmd.CommandText = $@"
SELECT item_id, lang, field, text
FROM translations
WHERE item_id IN ({idPlaceholders}) AND lang IN ({langPlaceholders});";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var itemId = reader.GetString(0);
            var lang = reader.GetString(1);
            var field = reader.GetString(2);
            var text = reader.GetString(3);
            // Inner dictionaries are created on the first row for each item and language.
            if (!result.TryGetValue(itemId, out var byLang))
            {
                byLang = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                result[itemId] = byLang;
            }
            if (!byLang.TryGetValue(lang, out var fields))
            {
                fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                byLang[lang] = fields;
            }
            fields[field] = text;
        }
        return result;
    }

    /// <summary>
    /// Loads asset paths as item → kind → language → path, with the kind level above the language
    /// level, unlike GetTranslations.
    /// </summary>
    public Dictionary<string, Dictionary<string, Dictionary<string, string>>> GetAssets(IEnumerable<string> itemIds, IEnumerable<string> languages)
    {
        var ids = itemIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var langs = languages.Where(l => !string.IsNullOrWhiteSpace(l)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var result = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        if (ids.Length == 0 || langs.Length == 0)
        {
            return result;
        }

        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        var idPlaceholders = AddParams(cmd, ids, "$id");
        // A prefix distinct from "$id" keeps the language parameters from clashing with the id
        // parameters.
        var langPlaceholders = AddParams(cmd, langs, "$asset_lang");
        cmd.CommandText = $@"
SELECT item_id, kind, lang, path
FROM assets
WHERE item_id IN ({idPlaceholders}) AND lang IN ({langPlaceholders});";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var itemId = reader.GetString(0);
            var kind = reader.GetString(1);
            var lang = reader.GetString(2);
            var path = reader.GetString(3);
            if (!result.TryGetValue(itemId, out var byKind))
            {
                byKind = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                result[itemId] = byKind;
            }
            if (!byKind.TryGetValue(kind, out var byLang))
            {
                byLang = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                byKind[kind] = byLang;
            }
            // (item, lang, kind) is the table's primary key, so each slot is written once.
            byLang[lang] = path;
        }
        return result;
    }

    /// <summary>
    /// Stores the user's rules as JSON and stamps the current time, replacing any earlier document.
    /// </summary>
    public void SaveUserRules(string userId, UserRulesDocument rules)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
INSERT INTO user_rules(user_id, rules_json, updated_at)
VALUES($user_id, $rules_json, $updated_at)
ON CONFLICT(user_id) DO UPDATE SET rules_json = excluded.rules_json, updated_at = excluded.updated_at;";
        cmd.Parameters.AddWithValue("$user_id", userId);
        cmd.Parameters.AddWithValue("$rules_json", JsonSerializer.Serialize(rules));
        cmd.Parameters.AddWithValue("$updated_at", NowUnixUtc());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no row exists or the stored JSON is blank. Otherwise it deserializes the
    /// stored document.
    /// </summary>
    public UserRulesDocument? GetUserRules(string userId)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT rules_json FROM user_rules WHERE user_id = $user_id;";
        cmd.Parameters.AddWithValue("$user_id", userId);
        var json = cmd.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<UserRulesDocument>(json);
    }

    /// <summary>
    /// Loads every user's rules, keyed by user id case-insensitively.
    /// </summary>
    public Dictionary<string, UserRulesDocument> GetAllUserRules()
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT user_id, rules_json FROM user_rules ORDER BY user_id;";
        using var reader = cmd.ExecuteReader();
        var rules = new Dictionary<string, UserRulesDocument>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var document = JsonSerializer.Deserialize<UserRulesDocument>(reader.GetString(1));
            // A stored JSON literal null deserializes to null and is skipped.
            if (document is not null)
            {
                rules[reader.GetString(0)] = document;
            }
        }
        return rules;
    }

    /// <summary>
    /// Adds one parameter per value, named prefix plus index, and returns the comma-joined names
    /// for an IN list. For ["de", "fr"] and "$lang" it returns "$lang0,$lang1".
    /// </summary>
    private static string AddParams(SqliteCommand cmd, IReadOnlyList<string> values, string prefix)
    {
        var names = new string[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            var name = $"{prefix}{i}";
            names[i] = name;
            cmd.Parameters.AddWithValue(name, values[i]);
        }
        return string.Join(",", names);
    }

    /// <summary>
    /// Writes a standalone backup file with the same schema and user_version 1, then copies six
    /// tables into it. Any existing file at the destination is deleted first.
    /// </summary>
    public void ExportTranslationDatabase(string destinationPath)
    {
        // Deleting first makes the backup start from an empty database, so no rows from an older
        // file mix in.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }
        using var dest = new SqliteConnection($"Data Source={destinationPath}");
        dest.Open();
        using (var c = dest.CreateCommand())
        {
            // user_version 1 is the stamp that ValidateTranslationBackup requires before an
            // import.
            c.CommandText = @"
CREATE TABLE IF NOT EXISTS facts (
  item_id TEXT PRIMARY KEY,
  tmdb_id TEXT NOT NULL,
  kind TEXT NOT NULL,
  original_title TEXT NOT NULL DEFAULT '',
  original_language TEXT NOT NULL DEFAULT '',
  original_language_all TEXT NOT NULL DEFAULT '',
  origin_countries_json TEXT NOT NULL DEFAULT '[]',
  production_countries_json TEXT NOT NULL DEFAULT '[]',
  spoken_languages_json TEXT NOT NULL DEFAULT '[]',
  audio_track_language TEXT NOT NULL DEFAULT '',
  genre_tmdb_ids_json TEXT NOT NULL DEFAULT '[]',
  missing_checked_at INTEGER NOT NULL DEFAULT 0,
  full_checked_at INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_facts_tmdb ON facts(tmdb_id);
CREATE INDEX IF NOT EXISTS idx_facts_kind ON facts(kind);
CREATE INDEX IF NOT EXISTS idx_facts_missing ON facts(missing_checked_at);
CREATE INDEX IF NOT EXISTS idx_facts_full ON facts(full_checked_at);

CREATE TABLE IF NOT EXISTS translations (
  item_id TEXT NOT NULL,
  lang TEXT NOT NULL,
  field TEXT NOT NULL,
  text TEXT NOT NULL,
  PRIMARY KEY (item_id, lang, field)
);
CREATE INDEX IF NOT EXISTS idx_translations_item ON translations(item_id);

CREATE TABLE IF NOT EXISTS assets (
  item_id TEXT NOT NULL,
  lang TEXT NOT NULL,
  kind TEXT NOT NULL,
  path TEXT NOT NULL,
  path_low TEXT NOT NULL DEFAULT '',
  source_url TEXT NOT NULL DEFAULT '',
  provider TEXT NOT NULL DEFAULT '',
  updated_at INTEGER NOT NULL,
  PRIMARY KEY (item_id, lang, kind)
);
CREATE INDEX IF NOT EXISTS idx_assets_item ON assets(item_id);

CREATE TABLE IF NOT EXISTS fetch_state (
  item_id TEXT NOT NULL,
  source TEXT NOT NULL,
  scope TEXT NOT NULL,
  checked_at INTEGER NOT NULL,
  complete INTEGER NOT NULL,
  PRIMARY KEY (item_id, source)
);

CREATE TABLE IF NOT EXISTS genres (
  tmdb_id INTEGER NOT NULL,
  media TEXT NOT NULL,
  lang TEXT NOT NULL,
  name TEXT NOT NULL,
  name_norm TEXT NOT NULL,
  PRIMARY KEY (tmdb_id, media, lang)
);
CREATE INDEX IF NOT EXISTS idx_genres_media_lang ON genres(media, lang);
CREATE INDEX IF NOT EXISTS idx_genres_name ON genres(name_norm, media, lang);

CREATE TABLE IF NOT EXISTS user_rules (
  user_id TEXT PRIMARY KEY,
  rules_json TEXT NOT NULL,
  updated_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS user_display_langs (
  user_id TEXT PRIMARY KEY,
  langs_json TEXT NOT NULL,
  updated_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS scan_state (
  id INTEGER PRIMARY KEY CHECK (id = 1),
  last_scan_started INTEGER NOT NULL DEFAULT 0
);
INSERT OR IGNORE INTO scan_state(id, last_scan_started) VALUES (1, 0);

PRAGMA user_version = 1;";
            c.ExecuteNonQuery();
        }

        // All source tables are read through one connection, with each destination table written
        // in its own transaction by CopyTable.
        using var source = Open();
        source.Open();
        // Every CopyTable read runs inside this single transaction, so the six tables are read
        // together. It is disposed without a commit because it only reads.
        using var snapshot = source.BeginTransaction();
        CopyTable(snapshot, dest, "facts", "item_id, tmdb_id, kind, original_title, original_language, original_language_all, origin_countries_json, production_countries_json, spoken_languages_json, audio_track_language, genre_tmdb_ids_json, missing_checked_at, full_checked_at");
        CopyTable(snapshot, dest, "translations", "item_id, lang, field, text");
        CopyTable(snapshot, dest, "assets", "item_id, lang, kind, path, path_low, updated_at, source_url, provider");
        CopyTable(snapshot, dest, "fetch_state", "item_id, source, scope, checked_at, complete");
        CopyTable(snapshot, dest, "genres", "tmdb_id, media, lang, name, name_norm");
        CopyTable(snapshot, dest, "scan_state", "id, last_scan_started");
    }

    /// <summary>
    /// Opens the file read-only and throws unless its user_version is 1. A plain SQLite file, which
    /// has user_version 0, is therefore rejected.
    /// </summary>
    public static void ValidateTranslationBackup(string path)
    {
        using var source = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
        source.Open();
        using var version = source.CreateCommand();
        version.CommandText = "PRAGMA user_version;";
        // user_version comes back as a long, and Convert.ToInt32 makes it comparable with 1.
        if (Convert.ToInt32(version.ExecuteScalar()) != 1)
        {
            throw new InvalidOperationException("Unsupported translations backup version. Export a new backup using the current plugin.");
        }
    }

    /// <summary>
    /// Merges a validated backup into the live database and keeps only rows for items in
    /// liveItemIds and for allowed languages. Incoming rows replace existing ones with the same
    /// key, and the counts of imported facts, translations, assets and genres are returned.
    /// </summary>
    public ImportDatabaseResult ImportTranslationDatabase(string sourcePath, IReadOnlySet<string> liveItemIds, IReadOnlySet<string> allowedLanguages)
    {
        ValidateTranslationBackup(sourcePath);
        // The allowed set is case-insensitive and always includes "Original", as in
        // CleanupForConfiguration.
        var allowed = allowedLanguages.ToHashSet(StringComparer.OrdinalIgnoreCase);
        allowed.Add("Original");
        using var main = Open();
        main.Open();
        using var source = new SqliteConnection($"Data Source={sourcePath};Mode=ReadOnly");
        source.Open();
        // All imports share this one transaction. If any table fails, nothing from the backup is
        // kept.
        using var tx = main.BeginTransaction();
        var facts = ImportTable(source, tx, "facts", "item_id, tmdb_id, kind, original_title, original_language, original_language_all, origin_countries_json, production_countries_json, spoken_languages_json, audio_track_language, genre_tmdb_ids_json, missing_checked_at, full_checked_at", row => liveItemIds.Contains(row.GetString(0)));
        var translations = ImportTable(source, tx, "translations", "item_id, lang, field, text", row => liveItemIds.Contains(row.GetString(0)) && allowed.Contains(row.GetString(1)));
        var assets = ImportTable(source, tx, "assets", "item_id, lang, kind, path, path_low, updated_at, source_url, provider", row => liveItemIds.Contains(row.GetString(0)) && allowed.Contains(row.GetString(1)));
        var genres = ImportTable(source, tx, "genres", "tmdb_id, media, lang, name, name_norm", row => allowed.Contains(row.GetString(2)));
        // Artwork fetch states are kept for live items. Metadata fetch states are kept only when
        // the language after "metadata:" is allowed, for example "metadata:fr" only with fr
        // allowed.
        ImportTable(source, tx, "fetch_state", "item_id, source, scope, checked_at, complete", row =>
            liveItemIds.Contains(row.GetString(0)) && (row.GetString(1).StartsWith("artwork:") || (row.GetString(1).StartsWith("metadata:", StringComparison.Ordinal) && allowed.Contains(row.GetString(1)[("metadata:".Length)..]))));
        // The fetch_state count is not part of the result.
        tx.Commit();
        return new ImportDatabaseResult(facts, translations, assets, genres);
    }

    /// <summary>
    /// Copies the named columns of a table from the snapshot transaction into the destination, row
    /// by row, with INSERT OR REPLACE, and commits each table separately.
    /// </summary>
    private static void CopyTable(SqliteTransaction snapshot, SqliteConnection destination, string table, string columns)
    {
        using var read = snapshot.Connection!.CreateCommand();
        read.Transaction = snapshot;
        read.CommandText = $"SELECT {columns} FROM {table};";
        using var reader = read.ExecuteReader();
        using var tx = destination.BeginTransaction();
        // The column names are used only to count and number the parameters. Values are matched by
        // position, so the SELECT and INSERT share the same column list.
        var names = columns.Split(',', StringSplitOptions.TrimEntries);
        using var write = destination.CreateCommand();
        write.Transaction = tx;
        // For "id, last_scan_started" this builds INSERT OR REPLACE INTO scan_state(id,
        // last_scan_started) VALUES($v0,$v1). The REPLACE also overwrites the (1, 0) row the
        // destination schema seeded.
        write.CommandText = $"INSERT OR REPLACE INTO {table}({columns}) VALUES({string.Join(",", names.Select((_, i) => "$v" + i.ToString(CultureInfo.InvariantCulture)))});";
        for (var i = 0; i < names.Length; i++) write.Parameters.Add(new SqliteParameter("$v" + i.ToString(CultureInfo.InvariantCulture), DBNull.Value));
        while (reader.Read())
        {
            // The same command is reused for every row, with only its parameter values reassigned.
            for (var i = 0; i < names.Length; i++) write.Parameters[i].Value = reader.GetValue(i);
            write.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Reads a table from the backup, writes the rows that pass include through the caller's
    /// transaction, and returns how many were written. The predicate sees the reader positioned on
    /// the current row.
    /// </summary>
    private static int ImportTable(SqliteConnection source, SqliteTransaction tx, string table, string columns, Func<SqliteDataReader, bool> include)
    {
        using var read = source.CreateCommand();
        read.CommandText = $"SELECT {columns} FROM {table};";
        using var reader = read.ExecuteReader();
        using var write = tx.Connection!.CreateCommand();
        write.Transaction = tx;
        var names = columns.Split(',', StringSplitOptions.TrimEntries);
        // Unlike CopyTable, the parameter index here is formatted with the current culture.
        write.CommandText = $"INSERT OR REPLACE INTO {table}({columns}) VALUES({string.Join(",", names.Select((_, i) => "$v" + i))});";
        for (var i = 0; i < names.Length; i++) write.Parameters.Add(new SqliteParameter("$v" + i, DBNull.Value));
        var count = 0;
        while (reader.Read())
        {
            // Rows that are filtered out are neither written nor counted.
            if (!include(reader))
            {
                continue;
            }

            for (var i = 0; i < names.Length; i++) write.Parameters[i].Value = reader.GetValue(i);
            write.ExecuteNonQuery();
            count++;
        }
        return count;
    }

    /// <summary>
    /// Runs a write either inside the caller's transaction, which the caller then commits, or in a
    /// new connection and transaction committed here. This lets the upsert methods serve alone or
    /// grouped.
    /// </summary>
    private void Write(SqliteTransaction? transaction, Action<SqliteTransaction> action)
    {
        // With a supplied transaction, nothing is committed here, so the grouped writes stay
        // atomic under SaveMetadata or SaveArtwork.
        if (transaction is not null)
        {
            action(transaction);
            return;
        }
        // If action throws, the transaction is disposed without a commit and its writes are rolled
        // back.
        using var con = Open();
        con.Open();
        using var tx = con.BeginTransaction();
        action(tx);
        tx.Commit();
    }

    /// <summary>
    /// Returns an item's fetch states keyed by source, such as "metadata:de" or an "artwork:…"
    /// source, with the scope, the check time and whether the fetch was complete.
    /// </summary>
    public Dictionary<string, FetchState> GetFetchStates(string itemId)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT source, scope, checked_at, complete FROM fetch_state WHERE item_id = $id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<string, FetchState>(StringComparer.OrdinalIgnoreCase);
        // The integer complete column is read back as a bool.
        while (reader.Read())
            result.Add(reader.GetString(0), new FetchState(reader.GetString(1), reader.GetInt64(2), reader.GetBoolean(3)));
        return result;
    }

    /// <summary>
    /// Always writes within the caller's transaction, since it has no standalone path of its own.
    /// </summary>
    private static void SaveFetchState(SqliteTransaction tx, string itemId, string source, FetchState state)
    {
        using var cmd = tx.Connection!.CreateCommand();
        cmd.Transaction = tx;
        // Replaces any earlier state for the same (item, source) key.
        cmd.CommandText = "INSERT OR REPLACE INTO fetch_state(item_id, source, scope, checked_at, complete) VALUES($id, $source, $scope, $time, $complete);";
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.Parameters.AddWithValue("$source", source);
        cmd.Parameters.AddWithValue("$scope", state.Scope);
        cmd.Parameters.AddWithValue("$time", state.CheckedAt);
        cmd.Parameters.AddWithValue("$complete", state.Complete);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Saves one language's metadata result together with its fetch state in one transaction. full
    /// controls whether the full-check time advances.
    /// </summary>
    public void SaveMetadata(RefreshItemInfo item, string language, TmdbMetadata? metadata, FetchState state, bool full, bool updateFacts = true)
    {
        // The null transaction makes Write open a fresh one, and every nested call below receives
        // that same tx.
        Write(null, tx =>
        {
            if (metadata is not null)
            {
                if (updateFacts)
                {
                    // Facts take the fetch time as missing_checked_at, and also as full_checked_at
                    // when full is true. Otherwise 0 is passed, which keeps the old full time.
                    UpsertFacts(item, metadata, state.CheckedAt, full ? state.CheckedAt : 0, tx);
                }
                UpsertTranslation(item.ItemId, language, "title", metadata.Title, tx);
                UpsertTranslation(item.ItemId, language, "overview", metadata.Overview, tx);
                UpsertTranslation(item.ItemId, language, "tagline", metadata.Tagline, tx);
                foreach (var g in metadata.Genres)
                {
                    // Movie and collection items store genres under "movie", and all other kinds
                    // under "tv".
                    UpsertGenre(g.Id, item.Kind is "movie" or "collection" ? "movie" : "tv", language, g.Name, tx);
                }
            }
            else
            {
                // With no metadata, only the check times are recorded, so the item still counts as
                // checked.
                MarkFactsChecked(item, state.CheckedAt, full ? state.CheckedAt : 0, tx);
            }
            // The fetch state is written in both branches, under the "metadata:{language}" key
            // that CleanupForConfiguration and ImportTranslationDatabase parse.
            SaveFetchState(tx, item.ItemId, $"metadata:{language}", state);
        });
    }

    /// <summary>
    /// Replaces an item's "Original" translations with a copy of its rows in the given language. If
    /// that language has no rows, the Original rows are simply removed.
    /// </summary>
    public void CopyOriginalTranslations(string itemId, string language)
    {
        Write(null, tx =>
        {
            using var cmd = tx.Connection!.CreateCommand();
            cmd.Transaction = tx;
            // The delete must come first, because copied rows would otherwise collide with
            // existing Original rows on the (item_id, lang, field) key.
            cmd.CommandText = @"DELETE FROM translations WHERE item_id = $id AND lang = 'Original';
INSERT INTO translations(item_id, lang, field, text)
SELECT item_id, 'Original', field, text FROM translations WHERE item_id = $id AND lang = $lang;";
            cmd.Parameters.AddWithValue("$id", itemId);
            cmd.Parameters.AddWithValue("$lang", language);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Returns every asset row for the item with its language, kind, path, source URL and provider.
    /// </summary>
    public List<StoredAsset> GetStoredAssets(string itemId)
    {
        using var con = Open();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT lang, kind, path, source_url, provider FROM assets WHERE item_id = $id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        using var reader = cmd.ExecuteReader();
        var rows = new List<StoredAsset>();
        while (reader.Read())
            rows.Add(new StoredAsset(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4)));
        return rows;
    }

    /// <summary>
    /// Replaces the item's whole asset set and writes its fetch states in one transaction. Files
    /// for dropped local rows stay on disk until CleanupUnreferencedAssetFiles runs.
    /// </summary>
    public void SaveArtwork(string itemId, IEnumerable<StoredAsset> assets, IReadOnlyDictionary<string, FetchState> states)
    {
        Write(null, tx =>
        {
            using var cmd = tx.Connection!.CreateCommand();
            cmd.Transaction = tx;
            // All existing rows for the item go first, so any asset not in the new list
            // disappears.
            cmd.CommandText = "DELETE FROM assets WHERE item_id = $id;";
            cmd.Parameters.AddWithValue("$id", itemId);
            cmd.ExecuteNonQuery();
            cmd.CommandText = @"INSERT INTO assets(item_id, lang, kind, path, path_low, source_url, provider, updated_at)
VALUES($id, $lang, $kind, $path, $low, $url, $provider, $time);";
            // The parameters are created once and reassigned for each asset. $id, added for the
            // delete, stays on the command and is reused by the insert.
            foreach (var name in new[] { "$lang", "$kind", "$path", "$low", "$url", "$provider", "$time" })
            {
                cmd.Parameters.Add(new SqliteParameter(name, DBNull.Value));
            }
            foreach (var asset in assets)
            {
                cmd.Parameters["$lang"].Value = asset.Language;
                cmd.Parameters["$kind"].Value = asset.Kind;
                cmd.Parameters["$path"].Value = asset.Path;
                cmd.Parameters["$low"].Value = asset.Path.ToLowerInvariant();
                cmd.Parameters["$url"].Value = asset.SourceUrl;
                cmd.Parameters["$provider"].Value = asset.Provider;
                // Each row gets the clock reading at the moment it is inserted.
                cmd.Parameters["$time"].Value = NowUnixUtc();
                cmd.ExecuteNonQuery();
            }
            // Each fetch state is saved under its own source key in the same transaction as the
            // assets.
            foreach (var (source, state) in states) SaveFetchState(tx, itemId, source, state);
        });
    }
}
