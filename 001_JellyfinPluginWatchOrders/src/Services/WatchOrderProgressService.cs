/*
 * Builds, resets and clears one user's progress through a watch order. The sync service gives the
 * context and child entries for a parent, and the recursive leaf walk flattens nested folders into
 * playable items, each with a scope key. Resets store a UTC time per scope. An item then counts as
 * watched only if it is played and, when a reset exists, its stored completion is strictly later.
 * Clearing removes reset records, so the plain played flag decides again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Models;
using Jellyfin.Plugin.WatchOrders.Native;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// Calculates, resets and clears a user's Watch Order progress.
/// </summary>
public sealed class WatchOrderProgressService
{
    private readonly WatchOrderStore store;
    private readonly NativeWatchOrderSyncService nativeSync;
    private readonly IUserDataManager userData;

    /// <summary>Initializes a new instance of the <see cref="WatchOrderProgressService"/> class.</summary>
    public WatchOrderProgressService(WatchOrderStore store, NativeWatchOrderSyncService nativeSync, IUserDataManager userData) { this.store = store; this.nativeSync = nativeSync; this.userData = userData; }
    public WatchOrderProgressView GetProgress(Guid parentId, User user)
    {
        var context = nativeSync.GetProgressContext(parentId, user);
        if (context is null) { return new(false, string.Empty, null, Array.Empty<WatchOrderItemProgress>()); }
        var records = store.GetProgressResetRecords(context.OrderId, user.Id).ToDictionary(record => record.ScopeKey);
        // Completion times matter only when some scope has a reset, so the store is not read when
        // there are no records.
        var completed = records.Count == 0 ? new Dictionary<string, DateTime>() : store.GetCompletedItems(user.Id);
        var items = new List<WatchOrderItemProgress>();
        foreach (var child in nativeSync.GetProgressChildren(context, user))
        {
            // The same leaf can be reached through more than one path, so leaves are deduplicated
            // by scope key and each one counts once.
            var leaves = Leaves(child, user).DistinctBy(leaf => leaf.ScopeKey).ToArray();
            var watched = leaves.Count(leaf =>
            {
                var mediaKey = MediaKey(leaf.Item);
                // If the leaf's item id or media key has changed since the reset, the record is
                // rebound to the current item.
                if (records.TryGetValue(leaf.ScopeKey, out var record) && (record.ItemId != leaf.Item.Id || record.MediaKey != mediaKey)) { store.BindProgressItem(record, leaf.Item.Id, mediaKey); }
                return WatchedSinceReset(userData.GetUserData(user, leaf.Item), record?.ResetUtc, completed.GetValueOrDefault(mediaKey));
            });
            // A folder child is marked as navigable only when it resolves to its own progress
            // context. Non-folder children are always marked navigable.
            var childContext = child.Item.IsFolder ? nativeSync.GetProgressContext(child.Item.Id, user) : null;
            // LastResetUtc is the newest reset among the child's leaves. Nullable Max skips nulls
            // and gives null when no leaf has been reset.
            items.Add(new(child.Item.Id.ToString("N"), child.Item.Name, child.Item.IsFolder, !child.Item.IsFolder || childContext is not null, leaves.Length, watched, leaves.Select(leaf => records.GetValueOrDefault(leaf.ScopeKey)?.ResetUtc).Max()));
        }
        return new(true, context.Name, items.Select(item => item.LastResetUtc).Max(), items);
    }
    public DateTime? Reset(Guid parentId, Guid? itemId, User user)
    {
        var context = nativeSync.GetProgressContext(parentId, user);
        if (context is null) { return null; }
        var now = DateTime.UtcNow;
        // With no item id, every leaf in the context is reset with one shared timestamp.
        if (itemId is null) { store.ResetProgress(context.OrderId, user.Id, ResetScopes(context, user), now); return now; }
        // Several entries can point to the same item, so all matching children are reset.
        var children = nativeSync.GetProgressChildren(context, user).Where(child => child.Item.Id == itemId).ToArray();
        if (children.Length == 0) { return null; }
        var scopes = new List<WatchOrderProgressResetScope>();
        foreach (var child in children)
        {
            var childContext = child.Item.IsFolder ? nativeSync.GetProgressContext(child.Item.Id, user) : null;
            // A folder without a context fails before anything is written, because the store is
            // called only after the loop.
            if (child.Item.IsFolder && childContext is null) { return null; }
            if (childContext is not null) { scopes.AddRange(ResetScopes(childContext, user)); } else { scopes.Add(ResetScope(Leaf(child))); }
        }
        store.ResetProgress(context.OrderId, user.Id, scopes, now);
        return now;
    }
    public bool Clear(Guid parentId, Guid? itemId, User user)
    {
        var context = nativeSync.GetProgressContext(parentId, user);
        if (context is null) { return false; }
        if (itemId is null) { ClearContext(context, user); }
        else
        {
            var children = nativeSync.GetProgressChildren(context, user).Where(child => child.Item.Id == itemId).ToArray();
            if (children.Length == 0) { return false; }
            // Folder children clear their whole nested context, and leaf children clear only their
            // own scope key.
            foreach (var child in children) { if (child.Item.IsFolder) { var childContext = nativeSync.GetProgressContext(child.Item.Id, user); if (childContext is null) { return false; } ClearContext(childContext, user); } else { store.ClearProgress(context.OrderId, user.Id, [Leaf(child).ScopeKey]); } }
        }
        return true;
    }
    private void ClearContext(WatchOrderProgressContext context, User user)
    {
        // A context without an entry id stands for the whole order, and a null scope list clears
        // every record of the order for this user.
        if (context.EntryId is null) { store.ClearProgress(context.OrderId, user.Id, null); return; }
        // Season folders have no stored entry hierarchy to follow, so their scope keys are rebuilt
        // from the current leaves.
        if (nativeSync.IsShowSeasonFolder(context.ParentId)) { store.ClearProgress(context.OrderId, user.Id, ResetScopes(context, user).Select(scope => scope.ScopeKey)); return; }
        var records = store.GetProgressResetRecords(context.OrderId, user.Id);
        // The entry itself and its child entries at any depth are matched; each pass adds the
        // children of the entries found so far.
        var all = store.GetEntries(context.OrderId);
        var entries = new HashSet<Guid> { context.EntryId.Value };
        for (var count = 0; count != entries.Count;) { count = entries.Count; entries.UnionWith(all.Where(entry => entry.ParentEntryId is { } parent && entries.Contains(parent)).Select(entry => entry.Id).ToArray()); }
        store.ClearProgress(context.OrderId, user.Id, records.Where(record => entries.Contains(record.EntryId)).Select(record => record.ScopeKey));
    }
    private IEnumerable<WatchOrderProgressResetScope> ResetScopes(WatchOrderProgressContext context, User user) { foreach (var child in nativeSync.GetProgressChildren(context, user)) { foreach (var leaf in Leaves(child, user)) { yield return ResetScope(leaf); } } }
    private static WatchOrderProgressResetScope ResetScope(ProgressLeaf leaf) => new(leaf.EntryId, leaf.ScopeKey, leaf.Item.Id, MediaKey(leaf.Item));
    private IEnumerable<ProgressLeaf> Leaves(WatchOrderProgressChild child, User user)
    {
        if (!child.Item.IsFolder) { yield return Leaf(child); yield break; }
        var context = nativeSync.GetProgressContext(child.Item.Id, user);
        // A folder that does not resolve to a context yields no leaves, so it counts zero items.
        if (context is null) { yield break; }
        foreach (var nested in nativeSync.GetProgressChildren(context, user)) { foreach (var leaf in Leaves(nested, user)) { yield return leaf; } }
    }
    private static ProgressLeaf Leaf(WatchOrderProgressChild child)
    {
        var scope = NativeWatchOrderSyncService.ProgressEntryKey(child.EntryId);
        // Non-authored entries can hold many items, so the media key is appended. For example,
        // entry key K and media key M give "K/item/M", while an authored entry stays K.
        if (!child.IsAuthored) { scope += "/item/" + MediaKey(child.Item); }
        return new(child.Item, child.EntryId, scope);
    }
    public static string MediaKey(BaseItem item) => item.GetUserDataKeys()[0];
    /// <summary>
    /// With a reset at 10:00, a completion at 11:00 counts and one at 09:00 does not. A completion
    /// equal to the reset does not count, and neither does a missing completion.
    /// </summary>
    public static bool WatchedSinceReset(UserItemData? data, DateTime? resetUtc, DateTime? completedUtc) => data?.Played == true && (resetUtc is null || (completedUtc is not null && completedUtc > resetUtc));
    private sealed record ProgressLeaf(BaseItem Item, Guid EntryId, string ScopeKey);
}
