/*
 * Runs at most one background refresh job per media item, using a fixed pool of worker tasks.
 * Callers enqueue work keyed by item id, ignoring case; a repeat request for the same item is
 * merged into the existing entry and shares its completion task. Each wake of the semaphore lets a
 * worker take the highest-priority idle entry and run its work, rerunning if the job was upgraded
 * meanwhile. One lock guards the entry map, the recent-history queue and the sequence counter.
 * Dispose stops the workers and cancels every outstanding completion.
 */
namespace Jellyfin.Plugin.Multilang.Services.Refresh;

public sealed class RefreshCoordinator : IDisposable
{
    private readonly object _lock = new();
    private readonly Dictionary<string, QueueEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<RefreshRecentItem> _recent = new();
    /// <summary>
    /// Released once for each newly added entry, so a worker wakes roughly once per queued item; if
    /// it finds no idle entry it just waits again.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, int.MaxValue);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Increases with each new entry and breaks priority ties, so older entries run first.
    /// </summary>
    private long _sequence;

    public SemaphoreSlim ScanMutex { get; } = new(1, 1);

    public RefreshCoordinator(int concurrency = MultilangConstants.RefreshConcurrency)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(concurrency, 1);
        // Workers are not awaited; each exits its loop once _stop is cancelled.
        for (var i = 0; i < concurrency; i++) _ = Task.Run(WorkerLoop);
    }

    public Task<bool> EnqueueAsync(
        string itemId,
        RefreshSourceTier sourceTier,
        RefreshWorkClass workClass,
        RefreshJobType jobType,
        Func<RefreshJobType, CancellationToken, Task<bool>> work,
        CancellationToken cancellationToken)
    {
        // A blank id resolves to false without queuing anything.
        if (string.IsNullOrWhiteSpace(itemId)) return Task.FromResult(false);
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<bool>(cancellationToken);

        lock (_lock)
        {
            // Once Dispose has run, new requests throw instead of queuing work that no worker
            // would run.
            ObjectDisposedException.ThrowIf(_stop.IsCancellationRequested, this);
            if (_entries.TryGetValue(itemId, out var existing))
            {
                // One job per media item. Keep the strongest stage and source route.
                if (jobType > existing.JobType)
                {
                    existing.JobType = jobType;
                    // The work delegate is swapped together with the stage. If the entry is
                    // already running, the worker picks up this pair after its current pass.
                    // WorkClass is never merged.
                    existing.Work = work;
                }

                if (sourceTier > existing.SourceTier)
                    existing.SourceTier = sourceTier;

                // WaitAsync cancels only this caller's wait; the shared job and other waiters are
                // unaffected.
                return cancellationToken.CanBeCanceled
                    ? existing.Completion.Task.WaitAsync(cancellationToken)
                    : existing.Completion.Task;
            }

            var entry = new QueueEntry
            {
                ItemId = itemId,
                SourceTier = sourceTier,
                WorkClass = workClass,
                JobType = jobType,
                Work = work,
                Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously),
                Sequence = ++_sequence
            };
            _entries.Add(itemId, entry);
            _signal.Release();
            return cancellationToken.CanBeCanceled ? entry.Completion.Task.WaitAsync(cancellationToken) : entry.Completion.Task;
        }
    }

    private async Task WorkerLoop()
    {
        while (true)
        {
            try { await _signal.WaitAsync(_stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            QueueEntry? entry;
            // DequeueLocked expects the caller to hold _lock.
            lock (_lock) entry = DequeueLocked();
            if (entry is null) continue;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var ok = false;
            var error = string.Empty;
            try
            {
                // Repeats while a concurrent enqueue raised the stage. Example: a pass of a lower
                // stage finishes, a higher stage has arrived meanwhile, so the loop runs again
                // with the newer delegate. ok is OR-ed, so one successful pass makes the result
                // true.
                while (true)
                {
                    RefreshJobType executing;
                    Func<RefreshJobType, CancellationToken, Task<bool>> nextWork;
                    lock (_lock)
                    {
                        executing = entry.JobType;
                        nextWork = entry.Work;
                    }

                    ok |= await nextWork(executing, _stop.Token).ConfigureAwait(false);
                    lock (_lock)
                    {
                        // The check and the removal happen under one lock. A concurrent enqueue
                        // therefore either upgrades this entry before removal or creates a new
                        // entry afterwards.
                        if (entry.JobType > executing) continue;
                        _entries.Remove(entry.ItemId);
                        break;
                    }
                }

                entry.Completion.TrySetResult(ok);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // An exception in any pass fails all callers sharing this entry, and later stages
                // are not run.
                entry.Completion.TrySetException(ex);
            }
            finally
            {
                sw.Stop();
                lock (_lock)
                {
                    // ReferenceEquals keeps this from removing a newer entry for the same id.
                    if (_entries.TryGetValue(entry.ItemId, out var current) && ReferenceEquals(current, entry))
                        _entries.Remove(entry.ItemId);

                    _recent.Enqueue(new RefreshRecentItem(
                        entry.ItemId,
                        entry.SourceTier.ToString(),
                        entry.WorkClass.ToString(),
                        entry.JobType.ToString(),
                        ok,
                        sw.ElapsedMilliseconds,
                        error,
                        DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                    while (_recent.Count > 50) _recent.Dequeue();
                }
            }
        }
    }

    private QueueEntry? DequeueLocked()
    {
        if (_entries.Count == 0) return null;
        // Higher source tier first, then lower work class, then lower sequence. Active entries are
        // skipped so a running item is never taken twice.
        var selected = _entries.Values
            .Where(e => !e.Active)
            .OrderByDescending(e => e.SourceTier)
            .ThenBy(e => e.WorkClass)
            .ThenBy(e => e.Sequence)
            .FirstOrDefault();
        // Active is never reset; the entry leaves the map when its job finishes.
        if (selected is not null) selected.Active = true;
        return selected;
    }

    public RefreshQueueDiagnostics GetDiagnostics()
    {
        lock (_lock)
        {
            var pending = _entries.Values.Where(e => !e.Active)
                .OrderByDescending(e => e.SourceTier)
                .ThenBy(e => e.WorkClass)
                .ThenBy(e => e.Sequence)
                .Select(ToDiagnostics)
                .ToArray();
            var active = _entries.Values.Where(e => e.Active).Select(ToDiagnostics).ToArray();
            // The history is reversed so the newest finished job comes first.
            return new RefreshQueueDiagnostics(pending.Length, pending, active, _recent.Reverse().ToArray());
        }
    }

    private static RefreshQueueEntry ToDiagnostics(QueueEntry entry) => new(entry.ItemId,
        entry.SourceTier.ToString(), entry.WorkClass.ToString(), entry.JobType.ToString(), entry.Sequence);

    public void Dispose()
    {
        // Cancelling first wakes the idle workers so they exit, and signals the token passed to
        // running work. Running entries are cancelled as well, so a worker's later TrySetResult
        // has no effect.
        _stop.Cancel();
        lock (_lock)
        {
            foreach (var entry in _entries.Values)
                entry.Completion.TrySetCanceled();
            _entries.Clear();
        }
    }

    private sealed class QueueEntry
    {
        public required string ItemId { get; init; }
        public required RefreshSourceTier SourceTier { get; set; }
        public required RefreshWorkClass WorkClass { get; init; }
        public required RefreshJobType JobType { get; set; }
        public required Func<RefreshJobType, CancellationToken, Task<bool>> Work { get; set; }
        public required TaskCompletionSource<bool> Completion { get; init; }
        public long Sequence { get; init; }
        public bool Active { get; set; }
    }
}

public sealed record RefreshItemInfo(
    string ItemId, string? TmdbId, string? Kind, RefreshWorkClass WorkClass,
    int SeasonNumber, int EpisodeNumber, string? AudioLanguage, string DisplayName, string? CollectionTmdbId = null);

public sealed record RefreshQueueEntry(string ItemId, string SourceTier, string WorkClass, string JobType, long Sequence);

public sealed record RefreshRecentItem(
    string ItemId, string SourceTier, string WorkClass, string JobType, bool Ok, long DurationMs, string Error,
    long FinishedAt);
