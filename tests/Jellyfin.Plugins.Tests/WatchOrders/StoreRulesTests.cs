/*
 * Exercises WatchOrderStore directly against a temporary folder: each test builds a store through
 * a DispatchProxy that answers only the plug-in configuration path, creates a set and an order,
 * then checks entry tree rules, order cloning and progress-reset bookkeeping. Every store made in
 * one test shares that folder, which Dispose deletes.
 */
using System.Reflection;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Models;
using MediaBrowser.Common.Configuration;
using Xunit;

namespace Jellyfin.Plugins.Tests.WatchOrders;

public sealed class StoreRulesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("wo-store-").FullName;
    private readonly Guid _admin = Guid.NewGuid();
    private readonly Guid _owner = Guid.NewGuid();

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void ReplaceEntriesChecksTheTreeAndNumbersByPosition()
    {
        var store = NewStore();
        var order = NewOrder(store);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid();
        // Sort indexes count position among siblings, not in the whole list: a and c are roots at
        // 0 and 1, while b and d are children of a at 0 and 1.
        store.ReplaceEntries(order, [Entry(a, null), Entry(b, a), Entry(c, null), Entry(d, a)]);
        var indexes = store.GetEntries(order).ToDictionary(entry => entry.Id, entry => entry.SortIndex);
        Assert.Equal([0, 0, 1, 1], new[] { a, b, c, d }.Select(id => indexes[id]));

        // Rejected because a and b name each other as parent, a cycle that no root reaches.
        Assert.Throws<ArgumentException>(() => store.ReplaceEntries(order, [Entry(c, null), Entry(a, b), Entry(b, a)]));
        var elsewhere = Guid.NewGuid();
        store.ReplaceEntries(NewOrder(store), [Entry(elsewhere, null)]);
        // An entry id already used by another order is rejected as well.
        Assert.Throws<ArgumentException>(() => store.ReplaceEntries(order, [Entry(Guid.NewGuid(), null), Entry(elsewhere, null)]));
        // Both failed replacements left the four earlier entries in place.
        Assert.Equal(4, store.GetEntries(order).Count);

        // Inserting at index 0 under a puts the new entry before b and d; the list is checked
        // against the id the store returned.
        var created = store.CreateEntry(order, a, 0, Entry(Guid.Empty, null));
        Assert.Equal([created.Id, b, d], store.GetEntries(order).Where(entry => entry.ParentEntryId == a).Select(entry => entry.Id));

        // Deleting a also removes its children b, d and the created entry, leaving only c.
        store.DeleteEntry(a);
        Assert.Equal([c], store.GetEntries(order).Select(entry => entry.Id));
    }

    [Fact]
    public void CloneOrderCopiesTheTreeWithNewIds()
    {
        var store = NewStore();
        var order = NewOrder(store);
        Guid parent = Guid.NewGuid(), child = Guid.NewGuid();
        store.ReplaceEntries(order, [Entry(parent, null), Entry(child, parent)]);

        var clone = store.CloneOrder(order, "Copy");

        var copied = store.GetEntries(clone.Id);
        var copiedParent = copied.Single(entry => entry.ParentEntryId is null);
        Assert.Equal("Copy", clone.Name);
        // The clone is numbered 1, after the one order already in the set.
        Assert.Equal(1, clone.SortIndex);
        Assert.DoesNotContain(copied, entry => entry.Id == parent || entry.Id == child);
        // Parent links point to the copied ids, not the originals.
        Assert.Equal(copiedParent.Id, copied.Single(entry => entry.ParentEntryId is not null).ParentEntryId);
        Assert.Equal(2, store.GetEntries(order).Count);
    }

    [Fact]
    public void ProgressRecordsFollowTheirScopeKeysAndCompletions()
    {
        var store = NewStore();
        var order = NewOrder(store);
        var entry = Guid.NewGuid();
        var t0 = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        store.ResetProgress(order, _owner, [Scope(entry, "k1", "m1"), Scope(entry, "k2", "m2"), Scope(entry, "k3", "m3")], t0);
        // Resetting k1 again overwrites its time instead of adding a record, so three remain.
        store.ResetProgress(order, _owner, [Scope(entry, "k1", "m1")], t0.AddHours(2));
        var records = store.GetProgressResetRecords(order, _owner).ToDictionary(record => record.ScopeKey);
        Assert.Equal(3, records.Count);
        Assert.Equal(t0.AddHours(2), records["k1"].ResetUtc);

        store.RecordCompletion(_owner, "m1", t0.AddHours(3));
        // An earlier completion does not replace a later one: m1 keeps hour 3.
        store.RecordCompletion(_owner, "m1", t0.AddHours(1));
        store.RecordCompletion(_owner, "m2", t0.AddHours(1));
        Assert.Equal(t0.AddHours(3), store.GetCompletedItems(_owner)["m1"]);

        // Pruning drops the two records whose media keys have completions (m1, m2), keeping k3
        // because m3 was never completed.
        Assert.Equal(2, store.PruneCompletedProgress());
        Assert.Equal(["k3"], store.GetProgressResetRecords(order, _owner).Select(record => record.ScopeKey));

        store.ResetProgress(order, _owner, [Scope(entry, "k4", "m4")], t0.AddHours(4));
        store.ClearProgress(order, _owner, ["k3"]);
        // The parameterless overload lists records across all orders and owners; only k4 remains
        // once k3 is cleared.
        Assert.Equal(["k4"], store.GetProgressResetRecords().Select(record => record.ScopeKey));
        // A null key list clears every record for this order and owner.
        store.ClearProgress(order, _owner, null);
        Assert.Empty(store.GetProgressResetRecords());
    }

    private WatchOrderStore NewStore()
    {
        // DispatchProxy builds an IApplicationPaths implementation at run time; the cast reaches
        // its Root property.
        var paths = DispatchProxy.Create<IApplicationPaths, PathsProxy>();
        ((PathsProxy)(object)paths).Root = _root;
        return new WatchOrderStore(paths);
    }

    private Guid NewOrder(WatchOrderStore store) => store.CreateOrder(store.CreateSet("Set", "", "global", _admin, "").Id, "Order", "", "").Id;

    /// <summary>
    /// Order id and sort index are left empty here; the first test shows the store numbers entries
    /// by position.
    /// </summary>
    private static WatchOrderEntryRecord Entry(Guid id, Guid? parent) =>
        new(id, Guid.Empty, parent, 0, "folder", "Folder", null, "", "", "", "", null, null, "", "", DateTime.UtcNow, DateTime.UtcNow);

    private static WatchOrderProgressResetScope Scope(Guid entry, string key, string mediaKey) => new(entry, key, Guid.NewGuid(), mediaKey);

    /// <summary>
    /// Application paths with only the plug-in configuration folder, the one the store reads.
    /// </summary>
    public class PathsProxy : DispatchProxy
    {
        public string Root { get; set; } = "";

        /// <summary>
        /// Any other member access throws, so a store that reads more than this path fails the
        /// test.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name == "get_PluginConfigurationsPath" ? Root : throw new NotImplementedException();
    }
}
