/*
 * Runs at startup and then hourly, and deletes progress reset records that can no longer apply. It
 * drops records whose user is gone. It also drops records whose library item cannot be found
 * either by stored id or by position within the order entry's expanded media. Records found by
 * position are bound to that item's id and media key in the store. After the scan, the unavailable
 * records are removed and completed resets are pruned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Models;
using Jellyfin.Plugin.WatchOrders.Services;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.WatchOrders.ScheduledTasks;

public sealed class CleanupProgressTask : IScheduledTask
{
    private readonly WatchOrderStore _store;
    private readonly ILibraryManager _library;
    private readonly IUserManager _users;
    private readonly WatchOrderExpansionService _expansion;
    private readonly ILogger<CleanupProgressTask> _logger;

    public CleanupProgressTask(WatchOrderStore store, ILibraryManager library, IUserManager users,
        WatchOrderExpansionService expansion, ILogger<CleanupProgressTask> logger)
    {
        _store = store;
        _library = library;
        _users = users;
        _expansion = expansion;
        _logger = logger;
    }

    public string Name => "Watch Orders: Clean up progress resets";
    public string Key => "WatchOrdersCleanupProgress";
    public string Description => "Removes resets for completed watches, deleted library items and deleted users.";
    public string Category => "Watch Orders";

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        return new[]
        {
            new TaskTriggerInfo { Type = TaskTriggerInfoType.StartupTrigger },
            new TaskTriggerInfo { Type = TaskTriggerInfoType.IntervalTrigger, IntervalTicks = TimeSpan.FromHours(1).Ticks }
        };
    }

    /// <summary>
    /// Cancellation is checked per record before any removal. A cancelled run may already have
    /// bound some records, but it deletes none.
    /// </summary>
    public Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        var records = _store.GetProgressResetRecords();
        var unavailable = new List<WatchOrderProgressResetRecord>();
        var candidates = new Dictionary<Guid, IReadOnlyList<BaseItem>>();
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_users.GetUserById(record.UserId) is null)
            {
                unavailable.Add(record);
                continue;
            }

            // A bound record resolves directly by its item id, giving null when the item was
            // deleted.
            var item = record.ItemId is Guid itemId ? _library.GetItemById(itemId) : null;
            // Records with no item id or an empty media key are matched by position instead. Even
            // with an item id, an empty key makes the lookup below replace the item.
            if (record.ItemId is null || record.MediaKey.Length == 0)
            {
                IReadOnlyList<BaseItem> positionCandidates;
                // Caches the expanded media per entry, so several records of one entry expand it
                // only once per run.
                if (!candidates.TryGetValue(record.EntryId, out positionCandidates!))
                {
                    // Folders are expanded into their season episodes; other children count as
                    // single items.
                    positionCandidates = _expansion.GetEntryMedia(record.EntryId, null)
                        .SelectMany(child => child is Folder folder ? _expansion.GetSeasonEpisodes(folder, null) : new[] { child })
                        .ToArray();
                    candidates.Add(record.EntryId, positionCandidates);
                }

                // An empty media key takes the first candidate. Otherwise it takes the first
                // candidate whose key matches, for example the first of three episodes whose
                // MediaKey equals the stored one.
                item = positionCandidates.FirstOrDefault(child => record.MediaKey.Length == 0
                    || WatchOrderProgressService.MediaKey(child) == record.MediaKey);
                if (item is not null)
                {
                    // Binding stores the id and key, so later runs resolve this record by id.
                    _store.BindProgressItem(record, item.Id, WatchOrderProgressService.MediaKey(item));
                }
            }

            // Records that still have no item are queued for removal after the loop.
            if (item is null)
            {
                unavailable.Add(record);
            }
        }

        var removed = _store.RemoveProgressRecords(unavailable);
        var completedRemoved = _store.PruneCompletedProgress();
        progress.Report(100);
        _logger.LogInformation("Progress cleanup removed {RemovedCount} unavailable resets and {CompletedCount} completed resets.", removed, completedRemoved);
        return Task.CompletedTask;
    }
}
