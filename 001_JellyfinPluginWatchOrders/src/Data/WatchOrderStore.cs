/*
 * Keeps sets, orders, entries, per-user set flags and preferences, progress resets and completion
 * times in one SQLite file beside the native library folder. One connection serves every caller
 * under one lock, and every write that touches more than one row runs in a transaction, so it
 * happens entirely or not at all. Deleting a set, order or entry removes what hangs below it
 * through the foreign keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.WatchOrders.Models;
using MediaBrowser.Common.Configuration;
using Microsoft.Data.Sqlite;

namespace Jellyfin.Plugin.WatchOrders.Data;

/// <summary>
/// Public methods reach the database only through Query, Execute or Write. The multi-row writes
/// call Query and Execute from inside a Write delegate, which works because C# lock re-enters on
/// the same thread and every command built meanwhile picks up _transaction.
/// </summary>
public sealed class WatchOrderStore
{
    /// <summary>
    /// Orders, entries and progress resets list their columns in the order of their records, so
    /// they are read with SELECT * and written with INSERT ... VALUES.
    /// </summary>
    private const string Schema = @"
PRAGMA foreign_keys = ON;
CREATE TABLE IF NOT EXISTS sets (
  id BLOB PRIMARY KEY, name TEXT NOT NULL, description TEXT NOT NULL, visibility TEXT NOT NULL, owner_user_id BLOB,
  enabled INTEGER NOT NULL, sort_index INTEGER NOT NULL, artwork_source TEXT NOT NULL, created_utc INTEGER NOT NULL, updated_utc INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS set_preferences (
  set_id BLOB NOT NULL REFERENCES sets(id) ON DELETE CASCADE, user_id BLOB NOT NULL, hidden INTEGER NOT NULL, updated_utc INTEGER NOT NULL,
  PRIMARY KEY (set_id, user_id));
CREATE TABLE IF NOT EXISTS user_preferences (user_id BLOB PRIMARY KEY, show_missing_items INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS orders (
  id BLOB PRIMARY KEY, set_id BLOB NOT NULL REFERENCES sets(id) ON DELETE CASCADE, name TEXT NOT NULL, description TEXT NOT NULL,
  sort_index INTEGER NOT NULL, artwork_source TEXT NOT NULL, created_utc INTEGER NOT NULL, updated_utc INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS entries (
  id BLOB PRIMARY KEY, order_id BLOB NOT NULL REFERENCES orders(id) ON DELETE CASCADE,
  parent_entry_id BLOB REFERENCES entries(id) ON DELETE CASCADE DEFERRABLE INITIALLY DEFERRED, sort_index INTEGER NOT NULL,
  type TEXT NOT NULL, display_name TEXT NOT NULL, jellyfin_item_id BLOB, tmdb_id TEXT NOT NULL, imdb_id TEXT NOT NULL,
  series_tmdb_id TEXT NOT NULL, series_imdb_id TEXT NOT NULL, season_number INTEGER, episode_number INTEGER,
  selection_json TEXT NOT NULL, collection_order TEXT NOT NULL, created_utc INTEGER NOT NULL, updated_utc INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS idx_entries_order ON entries(order_id);
CREATE INDEX IF NOT EXISTS idx_entries_parent ON entries(parent_entry_id);
CREATE TABLE IF NOT EXISTS progress_resets (
  order_id BLOB NOT NULL REFERENCES orders(id) ON DELETE CASCADE, user_id BLOB NOT NULL, entry_id BLOB NOT NULL, scope_key TEXT NOT NULL,
  item_id BLOB, media_key TEXT NOT NULL, reset_utc INTEGER NOT NULL, PRIMARY KEY (order_id, user_id, scope_key));
CREATE TABLE IF NOT EXISTS completions (
  user_id BLOB NOT NULL, media_key TEXT NOT NULL, completed_utc INTEGER NOT NULL, PRIMARY KEY (user_id, media_key));
";

    /// <summary>
    /// A set is visible to everyone when global and to its owner when personal; the user's hidden
    /// flag comes from the joined preference row.
    /// </summary>
    private const string SetSelect = @"SELECT s.id, s.name, s.description, s.visibility, s.owner_user_id, s.enabled, coalesce(p.hidden, 0),
  s.sort_index, s.artwork_source, s.created_utc, s.updated_utc
FROM sets s LEFT JOIN set_preferences p ON p.set_id = s.id AND p.user_id = $user ";

    /// <summary>
    /// Guards _connection and _transaction. Query and Execute take it again while a Write delegate
    /// already holds it on the same thread.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _path;
    /// <summary>
    /// Stays null until the first call that needs the database opens it, and then stays open for
    /// the store's lifetime.
    /// </summary>
    private SqliteConnection? _connection;
    /// <summary>
    /// Set only while a Write delegate runs, so every command built in that span joins the
    /// transaction. Outside a Write it is null and each statement commits on its own.
    /// </summary>
    private SqliteTransaction? _transaction;

    public WatchOrderStore(IApplicationPaths paths)
    {
        // The file sits in a folder under the plugin configurations path. The folder is created on
        // first connection, not here.
        _path = Path.Combine(paths.PluginConfigurationsPath, "Jellyfin.Plugin.WatchOrders", "watch-orders.db");
    }

    public Task InitializeAsync(CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            // Opens the connection and runs the schema now, so a failure to open the file or
            // create the tables surfaces at initialization instead of on the first query.
            Connection();
        }

        return Task.CompletedTask;
    }

    public IReadOnlyList<WatchOrderSetRecord> GetSetsForProjection()
    {
        // Returns every enabled set whatever its visibility or owner, ordered by sort_index with
        // creation time breaking ties.
        return Query(ReadSet, SetSelect + "WHERE s.enabled = 1 ORDER BY s.sort_index, s.created_utc", ("$user", Guid.Empty));
    }

    public IReadOnlyList<WatchOrderSetRecord> GetSets(Guid userId, bool includeHidden, bool includeDisabled)
    {
        // A null setId makes the "$id IS NULL" test true, so every set that passes the visibility,
        // hidden and enabled filters comes back.
        return Sets(userId, includeHidden, includeDisabled, null);
    }

    public WatchOrderSetRecord? GetSet(Guid setId, Guid userId, bool includeHidden, bool includeDisabled)
    {
        // Uses the same filters as GetSets. A set that exists but is personal to someone else,
        // hidden by this user or disabled returns null unless the matching include flag is set.
        return Sets(userId, includeHidden, includeDisabled, setId).FirstOrDefault();
    }

    /// <summary>
    /// A set the user has hidden counts as not visible, so its native folders disappear for them.
    /// </summary>
    public bool IsSetVisible(Guid setId, Guid userId) => GetSet(setId, userId, false, false) is not null;

    public WatchOrderSetRecord CreateSet(string name, string description, string visibility, Guid ownerUserId, string artworkSource)
    {
        var id = Guid.NewGuid();
        // A new set starts enabled and goes after the current last set. Its sort_index is one past
        // the highest, or 0 for the first set, and is computed inside the same INSERT.
        Execute(
            "INSERT INTO sets VALUES ($id, $name, $description, $visibility, $owner, 1, (SELECT coalesce(max(sort_index) + 1, 0) FROM sets), $artwork, $now, $now)",
            ("$id", id), ("$name", name), ("$description", description), ("$visibility", visibility), ("$owner", ownerUserId), ("$artwork", artworkSource), ("$now", DateTime.UtcNow.Ticks));
        // Both include flags are true and the owner is the reading user, so the owner-or-global
        // test passes for the row just written.
        return GetSet(id, ownerUserId, true, true)!;
    }

    public bool UpdateSet(Guid setId, string name, string description, string artworkSource, string visibility)
    {
        // Returns true only when exactly one row changed, so false means no set has this id. The
        // enabled flag and sort position are not touched.
        return Execute(
            "UPDATE sets SET name = $name, description = $description, artwork_source = $artwork, visibility = $visibility, updated_utc = $now WHERE id = $id",
            ("$id", setId), ("$name", name), ("$description", description), ("$artwork", artworkSource), ("$visibility", visibility), ("$now", DateTime.UtcNow.Ticks)) == 1;
    }

    public void DeleteSet(Guid setId) => Execute("DELETE FROM sets WHERE id = $id", ("$id", setId));

    /// <summary>
    /// The listed sets take, in their new order, the positions they already held among all sets,
    /// so sets the caller does not see keep their places.
    /// </summary>
    public void ReorderSets(IReadOnlyList<Guid> setIds)
    {
        // Stored A,B,C,D with setIds [D,B]: A keeps its slot, B's slot takes D, C stays, and D's
        // slot takes B. The renumbered result is A,D,C,B with indexes 0 to 3.
        var listed = setIds.ToHashSet();
        var next = new Queue<Guid>(setIds);
        // The current order is read inside the transaction, so no other call of this store can
        // reorder between the read and the renumbering.
        Write(() => Renumber("sets", Query(reader => reader.GetGuid(0), "SELECT id FROM sets ORDER BY sort_index, created_utc")
            .Select(id => listed.Contains(id) ? next.Dequeue() : id)));
    }

    public void SetHidden(Guid setId, Guid userId, bool hidden)
    {
        // Keeps one row per set and user. Showing a set again stores hidden = 0 instead of
        // deleting the row.
        Execute(
            "INSERT INTO set_preferences VALUES ($set, $user, $hidden, $now) ON CONFLICT (set_id, user_id) DO UPDATE SET hidden = $hidden, updated_utc = $now",
            ("$set", setId), ("$user", userId), ("$hidden", hidden), ("$now", DateTime.UtcNow.Ticks));
    }

    public bool ShowMissingItems(Guid userId)
    {
        // A user without a preference row gets false from FirstOrDefault, so missing items stay
        // hidden until the user turns them on.
        return Query(reader => reader.GetBoolean(0), "SELECT show_missing_items FROM user_preferences WHERE user_id = $user", ("$user", userId)).FirstOrDefault();
    }

    public void SetShowMissingItems(Guid userId, bool showMissingItems)
    {
        Execute(
            "INSERT INTO user_preferences VALUES ($user, $show) ON CONFLICT (user_id) DO UPDATE SET show_missing_items = $show",
            ("$user", userId), ("$show", showMissingItems));
    }

    public IReadOnlyList<WatchOrderRecord> GetOrders(Guid setId)
    {
        // Orders come back by sort_index, with creation time breaking ties.
        return Query(ReadOrder, "SELECT * FROM orders WHERE set_id = $set ORDER BY sort_index, created_utc", ("$set", setId));
    }

    public WatchOrderRecord? GetOrder(Guid orderId)
    {
        return Query(ReadOrder, "SELECT * FROM orders WHERE id = $id", ("$id", orderId)).FirstOrDefault();
    }

    public WatchOrderRecord CreateOrder(Guid setId, string name, string description, string artworkSource)
    {
        var id = Guid.NewGuid();
        // The new order is appended after the last order of its set.
        InsertOrder(id, setId, name, description, artworkSource);
        return GetOrder(id)!;
    }

    public bool UpdateOrder(Guid orderId, string name, string description, string artworkSource)
    {
        // Returns true only when exactly one row changed.
        return Execute(
            "UPDATE orders SET name = $name, description = $description, artwork_source = $artwork, updated_utc = $now WHERE id = $id",
            ("$id", orderId), ("$name", name), ("$description", description), ("$artwork", artworkSource), ("$now", DateTime.UtcNow.Ticks)) == 1;
    }

    /// <summary>
    /// The order's entries and progress resets are removed by their ON DELETE CASCADE keys.
    /// </summary>
    public void DeleteOrder(Guid orderId) => Execute("DELETE FROM orders WHERE id = $id", ("$id", orderId));

    /// <summary>
    /// Copies the order into the same set, after its last order, giving every entry a new id and
    /// pointing each copied child at its copied parent.
    /// </summary>
    public WatchOrderRecord CloneOrder(Guid orderId, string name)
    {
        var id = Guid.NewGuid();
        Write(() =>
        {
            // The order is looked up under the Write lock, so no other call of this store can
            // change it between the lookup and the copy. A missing order throws before anything is
            // inserted.
            var order = GetOrder(orderId) ?? throw new InvalidOperationException("The order no longer exists.");
            // The copy takes the new name, keeps the description and artwork, and gets the next
            // sort index in the same set.
            InsertOrder(id, order.SetId, name, order.Description, order.ArtworkSource);
            var entries = GetEntries(orderId);
            // The old-to-new id map is built before any insert, so each child finds its parent's
            // new id whatever order the entries come in.
            var ids = entries.ToDictionary(entry => entry.Id, _ => Guid.NewGuid());
            foreach (var entry in entries)
            {
                // SortIndex, content and timestamps carry over unchanged. A child may be inserted
                // before its parent because the parent_entry_id key is deferred until commit.
                InsertEntry(entry with { Id = ids[entry.Id], OrderId = id, ParentEntryId = entry.ParentEntryId is Guid parent ? ids[parent] : null });
            }
        });
        return GetOrder(id)!;
    }

    /// <summary>
    /// Each listed order takes its list position as sort_index, all in one transaction. An id with
    /// no row uses up a position but changes nothing.
    /// </summary>
    public void ReorderOrders(Guid setId, IReadOnlyList<Guid> orderIds) => Write(() => Renumber("orders", orderIds));

    /// <summary>
    /// Every entry of the order as one flat list; ParentEntryId gives the tree, and the entries of
    /// each parent come in SortIndex order.
    /// </summary>
    public IReadOnlyList<WatchOrderEntryRecord> GetEntries(Guid orderId)
    {
        // Sorting is by sort_index across the whole order, with rowid breaking ties. Siblings
        // therefore come out in order, but a parent is not guaranteed to come before its children.
        return Query(ReadEntry, "SELECT * FROM entries WHERE order_id = $order ORDER BY sort_index, rowid", ("$order", orderId));
    }

    public WatchOrderEntryRecord? GetEntry(Guid entryId)
    {
        return Query(ReadEntry, "SELECT * FROM entries WHERE id = $id", ("$id", entryId)).FirstOrDefault();
    }

    /// <summary>
    /// Inserts the entry at position index among its siblings and renumbers them all.
    /// </summary>
    public WatchOrderEntryRecord CreateEntry(Guid orderId, Guid? parentEntryId, int index, WatchOrderEntryRecord entry)
    {
        var id = Guid.NewGuid();
        Write(() =>
        {
            // A parent from another order, or one that no longer exists, throws before anything is
            // written. GetEntry returns null for a missing parent, and null never equals orderId.
            if (parentEntryId is Guid parent && GetEntry(parent)?.OrderId != orderId)
            {
                throw new ArgumentException("The parent entry is not part of this order.");
            }

            // Siblings are read before the insert, so the new id is not yet among them. A null
            // parentEntryId selects the top-level entries.
            var siblings = GetEntries(orderId).Where(sibling => sibling.ParentEntryId == parentEntryId).Select(sibling => sibling.Id).ToList();
            // The caller's SortIndex is written first and then overwritten by Renumber. CreatedUtc
            // and UpdatedUtc are taken from the caller as given.
            InsertEntry(entry with { Id = id, OrderId = orderId, ParentEntryId = parentEntryId });
            // index is clamped to the sibling range. With siblings [a,b], an index of 5 gives
            // [a,b,new] numbered 0,1,2, and an index of -1 gives [new,a,b].
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), id);
            Renumber("entries", siblings);
        });
        return GetEntry(id)!;
    }

    /// <summary>
    /// Writes the entry's content; its order, parent, position and creation time stay.
    /// </summary>
    public void UpdateEntry(Guid entryId, WatchOrderEntryRecord entry)
    {
        // updated_utc takes the caller's UpdatedUtc, not the current time. An unknown entryId
        // changes no row, and the method reports nothing because the count is discarded.
        Execute(
            @"UPDATE entries SET type = $type, display_name = $name, jellyfin_item_id = $item, tmdb_id = $tmdb, imdb_id = $imdb,
  series_tmdb_id = $seriesTmdb, series_imdb_id = $seriesImdb, season_number = $season, episode_number = $episode,
  selection_json = $selection, collection_order = $collectionOrder, updated_utc = $updated WHERE id = $id",
            EntryValues(entry with { Id = entryId }));
    }

    /// <summary>
    /// Nested entries go with their parent.
    /// </summary>
    public void DeleteEntry(Guid entryId) => Execute("DELETE FROM entries WHERE id = $id", ("$id", entryId));

    /// <summary>
    /// Each listed entry gets its list position as sort_index in one transaction. The ids are
    /// renumbered as given, without reference to orderId or parentEntryId.
    /// </summary>
    public void ReorderEntries(Guid orderId, Guid? parentEntryId, IReadOnlyList<Guid> entryIds) => Write(() => Renumber("entries", entryIds));

    /// <summary>
    /// Replaces the order's whole tree. Every parent must be one of the given entries and no entry
    /// may be its own ancestor, otherwise ArgumentException is thrown and nothing changes. Entries
    /// are numbered by their position among the given entries of the same parent.
    /// </summary>
    public void ReplaceEntries(Guid orderId, IReadOnlyList<WatchOrderEntryRecord> entries)
    {
        // ToDictionary throws ArgumentException on a repeated id before any write, so duplicate
        // ids fail the same way as a bad parent.
        var byId = entries.ToDictionary(entry => entry.Id);
        foreach (var entry in entries)
        {
            var parent = entry.ParentEntryId;
            // Walks each entry's ancestor chain. A chain longer than the number of entries must
            // revisit one, so reaching depth byId.Count means a cycle. With A under B and B under
            // A (2 entries), the walk from A reaches depth 2 and throws.
            for (var depth = 0; parent is Guid parentId; depth++)
            {
                if (!byId.TryGetValue(parentId, out var parentEntry))
                {
                    throw new ArgumentException("An entry's parent is not among the entries.");
                }

                if (depth >= byId.Count)
                {
                    throw new ArgumentException("The entries' parents form a cycle.");
                }

                parent = parentEntry.ParentEntryId;
            }
        }

        Write(() =>
        {
            // The old rows are deleted first, with their nested rows through the cascade.
            // progress_resets has no key to entries, so its rows stay.
            Execute("DELETE FROM entries WHERE order_id = $order", ("$order", orderId));
            var positions = new Dictionary<Guid, int>();
            foreach (var entry in entries)
            {
                // All top-level entries share the Guid.Empty bucket and are numbered as one
                // sibling group. For [A top, B under A, C top], the indexes are A=0, B=0 and C=1.
                var parent = entry.ParentEntryId ?? Guid.Empty;
                var index = positions.GetValueOrDefault(parent);
                positions[parent] = index + 1;
                try
                {
                    // Only OrderId and SortIndex are replaced; ids, parents, content and
                    // timestamps come from the caller. A child listed before its parent is
                    // accepted because the parent key is checked at commit.
                    InsertEntry(entry with { OrderId = orderId, SortIndex = index });
                }
                catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
                {
                    // 19 is SQLite's constraint-violation code. Throwing inside Write rolls back
                    // the earlier delete as well, so the old tree stays as it was.
                    throw new ArgumentException("An entry id is already used by another order.", exception);
                }
            }
        });
    }

    public void SaveResolvedJellyfinItemIds(IReadOnlyDictionary<Guid, Guid> itemIdsByEntry)
    {
        // With no ids to save, the method returns without opening a transaction.
        if (itemIdsByEntry.Count == 0)
        {
            return;
        }

        Write(() =>
        {
            foreach (var (entryId, itemId) in itemIdsByEntry)
            {
                // Only the item id changes and updated_utc keeps its value. An entry id with no
                // row is skipped without error.
                Execute("UPDATE entries SET jellyfin_item_id = $item WHERE id = $id", ("$id", entryId), ("$item", itemId));
            }
        });
    }

    public IReadOnlyList<WatchOrderProgressResetRecord> GetProgressResetRecords()
    {
        // Returns the records of every order and user.
        return Query(ReadReset, "SELECT * FROM progress_resets");
    }

    public IReadOnlyList<WatchOrderProgressResetRecord> GetProgressResetRecords(Guid orderId, Guid userId)
    {
        return Query(ReadReset, "SELECT * FROM progress_resets WHERE order_id = $order AND user_id = $user", ("$order", orderId), ("$user", userId));
    }

    /// <summary>
    /// One record per scope key: a scope reset again gets the new time, item and media key.
    /// </summary>
    public void ResetProgress(Guid orderId, Guid userId, IEnumerable<WatchOrderProgressResetScope> scopes, DateTime resetUtc)
    {
        // The scopes are collected before the lock is taken, since producing them reads the store.
        var list = scopes.ToArray();
        Write(() =>
        {
            foreach (var scope in list)
            {
                // Every scope in the call gets the same resetUtc. A failure on any one scope rolls
                // back the scopes written before it.
                Execute(
                    @"INSERT INTO progress_resets VALUES ($order, $user, $entry, $scope, $item, $media, $reset)
ON CONFLICT (order_id, user_id, scope_key) DO UPDATE SET entry_id = $entry, item_id = $item, media_key = $media, reset_utc = $reset",
                    ("$order", orderId), ("$user", userId), ("$entry", scope.EntryId), ("$scope", scope.ScopeKey), ("$item", scope.ItemId), ("$media", scope.MediaKey), ("$reset", resetUtc.Ticks));
            }
        });
    }

    /// <summary>
    /// Null scope keys clear every record of the order for the user.
    /// </summary>
    public void ClearProgress(Guid orderId, Guid userId, IEnumerable<string>? scopeKeys)
    {
        if (scopeKeys is null)
        {
            // A single DELETE needs no transaction. An empty, non-null sequence instead goes the
            // per-key path and deletes nothing.
            Execute("DELETE FROM progress_resets WHERE order_id = $order AND user_id = $user", ("$order", orderId), ("$user", userId));
            return;
        }

        // The keys are materialized before the lock is taken, as in ResetProgress.
        var keys = scopeKeys.ToArray();
        Write(() =>
        {
            foreach (var key in keys)
            {
                Execute("DELETE FROM progress_resets WHERE order_id = $order AND user_id = $user AND scope_key = $scope", ("$order", orderId), ("$user", userId), ("$scope", key));
            }
        });
    }

    public void BindProgressItem(WatchOrderProgressResetRecord record, Guid itemId, string mediaKey)
    {
        // The row is found only by order, user and scope key. reset_utc and entry_id keep their
        // values, whatever else the passed record holds.
        Execute(
            "UPDATE progress_resets SET item_id = $item, media_key = $media WHERE order_id = $order AND user_id = $user AND scope_key = $scope",
            ("$order", record.OrderId), ("$user", record.UserId), ("$scope", record.ScopeKey), ("$item", itemId), ("$media", mediaKey));
    }

    public int RemoveProgressRecords(IEnumerable<WatchOrderProgressResetRecord> records)
    {
        var list = records.ToArray();
        var removed = 0;
        Write(() =>
        {
            foreach (var record in list)
            {
                // The sum counts rows actually deleted. A record that is already gone, or listed
                // twice, adds 0 for the extra delete.
                removed += Execute(
                    "DELETE FROM progress_resets WHERE order_id = $order AND user_id = $user AND scope_key = $scope",
                    ("$order", record.OrderId), ("$user", record.UserId), ("$scope", record.ScopeKey));
            }
        });
        return removed;
    }

    /// <summary>
    /// A reset whose item the user completed after it no longer changes anything, so it is dropped.
    /// </summary>
    public int PruneCompletedProgress()
    {
        // The test is strictly later, so a completion stamped at the same tick as the reset keeps
        // the reset. Returns the number of resets removed.
        return Execute(@"DELETE FROM progress_resets WHERE EXISTS (SELECT 1 FROM completions c
  WHERE c.user_id = progress_resets.user_id AND c.media_key = progress_resets.media_key AND c.completed_utc > progress_resets.reset_utc)");
    }

    /// <summary>
    /// Keeps the latest completion per user and media key.
    /// </summary>
    public void RecordCompletion(Guid userId, string mediaKey, DateTime completedUtc)
    {
        // max keeps the stored time when an older completion arrives later: with 500 ticks stored
        // and 300 arriving, 500 stays.
        Execute(
            "INSERT INTO completions VALUES ($user, $media, $completed) ON CONFLICT (user_id, media_key) DO UPDATE SET completed_utc = max(completed_utc, $completed)",
            ("$user", userId), ("$media", mediaKey), ("$completed", completedUtc.Ticks));
    }

    public Dictionary<string, DateTime> GetCompletedItems(Guid userId)
    {
        // The primary key makes media keys unique per user, so ToDictionary meets no duplicate.
        // Stored ticks come back as UTC DateTimes.
        return Query(reader => (Key: reader.GetString(0), Utc: Utc(reader.GetInt64(1))), "SELECT media_key, completed_utc FROM completions WHERE user_id = $user", ("$user", userId))
            .ToDictionary(row => row.Key, row => row.Utc);
    }

    private List<WatchOrderSetRecord> Sets(Guid userId, bool includeHidden, bool includeDisabled, Guid? setId)
    {
        // Global sets show to everyone and others only to their owner, so a non-global set with a
        // null owner matches no user. The booleans bind as 1 or 0, so true in $hidden or $disabled
        // switches that filter off.
        return Query(
            ReadSet,
            SetSelect + @"WHERE (s.visibility = 'global' OR s.owner_user_id = $user) AND ($hidden OR coalesce(p.hidden, 0) = 0)
  AND ($disabled OR s.enabled = 1) AND ($id IS NULL OR s.id = $id) ORDER BY s.sort_index, s.created_utc",
            ("$user", userId), ("$hidden", includeHidden), ("$disabled", includeDisabled), ("$id", setId));
    }

    private void InsertOrder(Guid id, Guid setId, string name, string description, string artworkSource)
    {
        // sort_index is computed per set inside the INSERT: one past the highest in that set, or 0
        // for the set's first order.
        Execute(
            "INSERT INTO orders VALUES ($id, $set, $name, $description, (SELECT coalesce(max(sort_index) + 1, 0) FROM orders WHERE set_id = $set), $artwork, $now, $now)",
            ("$id", id), ("$set", setId), ("$name", name), ("$description", description), ("$artwork", artworkSource), ("$now", DateTime.UtcNow.Ticks));
    }

    private void InsertEntry(WatchOrderEntryRecord entry)
    {
        // The VALUES list is positional, so the parameters must stay in the entries table's column
        // order.
        Execute(
            @"INSERT INTO entries VALUES ($id, $order, $parent, $index, $type, $name, $item, $tmdb, $imdb, $seriesTmdb, $seriesImdb,
  $season, $episode, $selection, $collectionOrder, $created, $updated)",
            EntryValues(entry));
    }

    /// <summary>
    /// Null text fields become empty strings to meet the NOT NULL columns. Nullable ids and numbers
    /// stay null and are bound by Command as DBNull.
    /// </summary>
    private static (string Name, object? Value)[] EntryValues(WatchOrderEntryRecord entry) =>
    [
        ("$id", entry.Id), ("$order", entry.OrderId), ("$parent", entry.ParentEntryId), ("$index", entry.SortIndex), ("$type", entry.Type),
        ("$name", entry.DisplayName ?? string.Empty), ("$item", entry.JellyfinItemId), ("$tmdb", entry.TmdbId ?? string.Empty),
        ("$imdb", entry.ImdbId ?? string.Empty), ("$seriesTmdb", entry.SeriesTmdbId ?? string.Empty), ("$seriesImdb", entry.SeriesImdbId ?? string.Empty),
        ("$season", entry.SeasonNumber), ("$episode", entry.EpisodeNumber), ("$selection", entry.SelectionJson ?? string.Empty),
        ("$collectionOrder", entry.CollectionOrder ?? string.Empty), ("$created", entry.CreatedUtc.Ticks), ("$updated", entry.UpdatedUtc.Ticks)
    ];

    private void Renumber(string table, IEnumerable<Guid> ids)
    {
        var index = 0;
        foreach (var id in ids)
        {
            // The table name is pasted into the SQL text rather than bound, so it must be one of
            // this class's table names. Ids get 0,1,2… in enumeration order, and an id with no row
            // still uses up a number.
            Execute($"UPDATE {table} SET sort_index = $index WHERE id = $id", ("$index", index++), ("$id", id));
        }
    }

    /// <summary>
    /// Ordinals follow SetSelect, where position 6 is the coalesced hidden flag.
    /// </summary>
    private static WatchOrderSetRecord ReadSet(SqliteDataReader reader) => new(
        reader.GetGuid(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), NullableGuid(reader, 4), reader.GetBoolean(5),
        reader.GetBoolean(6), reader.GetInt32(7), reader.GetString(8), Utc(reader.GetInt64(9)), Utc(reader.GetInt64(10)));

    /// <summary>
    /// Ordinals follow the orders table's column order as SELECT * returns it.
    /// </summary>
    private static WatchOrderRecord ReadOrder(SqliteDataReader reader) => new(
        reader.GetGuid(0), reader.GetGuid(1), reader.GetString(2), reader.GetString(3), reader.GetInt32(4), reader.GetString(5),
        Utc(reader.GetInt64(6)), Utc(reader.GetInt64(7)));

    /// <summary>
    /// Reads all 17 entries columns by position, ordinals 0 to 16.
    /// </summary>
    private static WatchOrderEntryRecord ReadEntry(SqliteDataReader reader) => new(
        reader.GetGuid(0), reader.GetGuid(1), NullableGuid(reader, 2), reader.GetInt32(3), reader.GetString(4), reader.GetString(5),
        NullableGuid(reader, 6), reader.GetString(7), reader.GetString(8), reader.GetString(9), reader.GetString(10), NullableInt(reader, 11),
        NullableInt(reader, 12), reader.GetString(13), reader.GetString(14), Utc(reader.GetInt64(15)), Utc(reader.GetInt64(16)));

    /// <summary>
    /// Reads the seven progress_resets columns by position.
    /// </summary>
    private static WatchOrderProgressResetRecord ReadReset(SqliteDataReader reader) => new(
        reader.GetGuid(0), reader.GetGuid(1), reader.GetGuid(2), reader.GetString(3), NullableGuid(reader, 4), reader.GetString(5),
        Utc(reader.GetInt64(6)));

    private static Guid? NullableGuid(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetGuid(ordinal);

    private static int? NullableInt(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    /// <summary>
    /// Stored times are DateTime ticks written by this class, read back as UTC.
    /// </summary>
    private static DateTime Utc(long ticks) => new(ticks, DateTimeKind.Utc);

    private List<T> Query<T>(Func<SqliteDataReader, T> read, string sql, params (string Name, object? Value)[] values)
    {
        // Rows are read fully into a list while the lock is held, so callers iterate the results
        // without holding it.
        lock (_lock)
        {
            using var command = Command(sql, values);
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                rows.Add(read(reader));
            }

            return rows;
        }
    }

    private int Execute(string sql, params (string Name, object? Value)[] values)
    {
        lock (_lock)
        {
            using var command = Command(sql, values);
            // Returns the number of rows changed, which UpdateSet and UpdateOrder compare with 1
            // and RemoveProgressRecords sums.
            return command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs the writes in one transaction; an exception rolls all of them back.
    /// </summary>
    private void Write(Action write)
    {
        lock (_lock)
        {
            // The lock stays held for the whole delegate, so no other caller's statement runs
            // between its reads and writes.
            using var transaction = Connection().BeginTransaction();
            _transaction = transaction;
            try
            {
                write();
                transaction.Commit();
            }
            finally
            {
                // Cleared in finally so later commands do not attach a disposed transaction. When
                // write throws, Commit is skipped and disposing the transaction rolls it back.
                _transaction = null;
            }
        }
    }

    /// <summary>
    /// Callers hold the lock. The connection opens, and the schema is created, on first use.
    /// </summary>
    private SqliteCommand Command(string sql, (string Name, object? Value)[] values)
    {
        var command = Connection().CreateCommand();
        command.CommandText = sql;
        // Commands built during a Write must carry its transaction, since Microsoft.Data.Sqlite
        // rejects commands on a connection with an active transaction they are not part of.
        command.Transaction = _transaction;
        foreach (var (name, value) in values)
        {
            // Nulls are bound as DBNull.Value so they reach SQLite as NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    private SqliteConnection Connection()
    {
        if (_connection is null)
        {
            // The folder is created before opening because SQLite creates the file but not missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = Schema;
            command.ExecuteNonQuery();
            // The field is assigned only after the schema succeeds, so a failure leaves it null
            // and the next call tries again.
            _connection = connection;
        }

        return _connection;
    }
}
