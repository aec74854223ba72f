/*
 * Finds library items that carry a TMDb identity, turns each into a RefreshItemInfo, and hands
 * them to the refresh coordinator, which fetches multilingual metadata for them. There are three
 * entry points: RunScanAsync scans the whole library on a schedule, RefreshItemAsync refreshes one
 * item manually and can include its descendants, and EnqueueOnTheFlyMissing queues items that have
 * no stored facts without waiting for them. All three validate the configuration first and send
 * their work through RefreshItemCoreAsync, which takes a store refresh lease and re-reads settings
 * before calling the fetcher. Scan progress is published as whole RefreshScanDiagnostics snapshots
 * under a lock, and GetDiagnostics combines them with store, coordinator and HTTP diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using Jellyfin.Plugin.Multilang.Configuration;
using Jellyfin.Plugin.Multilang.Data;
using Jellyfin.Plugin.Multilang.Services.Providers;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Multilang.Services.Refresh;

/// <summary>
/// Holds no per-scan state in fields apart from the diagnostics snapshot; all scan counters live in
/// locals of RunScanAsync.
/// </summary>
public sealed class RefreshService
{
    private readonly ILibraryManager _libraryManager;
    private readonly TranslationStore _store;
    private readonly ItemFetcher _fetcher;
    private readonly RefreshCoordinator _coordinator;
    private readonly ILogger<RefreshService> _logger;
    /// <summary>
    /// Guards only the swap of the _scanDiagnostics reference. Every update builds a new snapshot
    /// object, so a reader gets one consistent set of counters instead of a mix of old and new
    /// values.
    /// </summary>
    private readonly object _diagnosticsLock = new();
    /// <summary>
    /// Starts as the idle snapshot, so diagnostics read before the first scan report not running
    /// and no error.
    /// </summary>
    private RefreshScanDiagnostics _scanDiagnostics = EmptyScanDiagnostics();

    public RefreshService(ILibraryManager libraryManager, TranslationStore store, ItemFetcher fetcher, RefreshCoordinator coordinator, ILogger<RefreshService> logger)
    {
        _libraryManager = libraryManager;
        _store = store;
        _fetcher = fetcher;
        _coordinator = coordinator;
        _logger = logger;
    }

    public RefreshDiagnostics GetDiagnostics()
    {
        // Reads the scan snapshot through the lock. The other three parts come straight from their
        // owners.
        return new RefreshDiagnostics(_store.GetLastScanStarted(), GetScanDiagnostics(), _coordinator.GetDiagnostics(), ProviderHttp.GetDiagnostics());
    }

    private RefreshScanDiagnostics GetScanDiagnostics()
    {
        lock (_diagnosticsLock)
        {
            return _scanDiagnostics;
        }
    }

    private void SetScanDiagnostics(RefreshScanDiagnostics diagnostics)
    {
        lock (_diagnosticsLock)
        {
            _scanDiagnostics = diagnostics;
        }
    }

    /// <summary>
    /// The idle snapshot has running false, zeroed counters and timestamps, success true and an
    /// empty error.
    /// </summary>
    private static RefreshScanDiagnostics EmptyScanDiagnostics()
    {
        return new RefreshScanDiagnostics(false, string.Empty, string.Empty, 0L, 0L, 0L, 0, 0, 0, 0, 0, 0, 0, 0, string.Empty, string.Empty, string.Empty, string.Empty, true, string.Empty);
    }

    /// <summary>
    /// Configuration is validated before waiting on ScanMutex, so a misconfigured scan fails at
    /// once instead of queuing behind a running one. The wait sits outside the try, so a cancelled
    /// wait never reaches the finally that releases the mutex.
    /// </summary>
    public async Task RunScanAsync(RefreshJobType jobType, IProgress<double> progress, CancellationToken cancellationToken, string runSource)
    {
        var cfg = Plugin.Instance?.Configuration ?? throw new InvalidOperationException("Plugin configuration unavailable.");
        ValidateRefreshConfiguration(cfg);
        await _coordinator.ScanMutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        var startedAt = TranslationStore.NowUnixUtc();
        var sw = Stopwatch.StartNew();
        var mode = jobType.ToString();
        var source = runSource ?? string.Empty;
        var itemCount = 0;
        var dueCount = 0;
        var refreshedCount = 0;
        var skippedNotDueCount = 0;
        var skippedNoDataCount = 0;
        var newCount = 0;
        var deletedCount = 0;
        var currentIndex = 0;
        var currentItemId = string.Empty;
        var currentName = string.Empty;
        var currentKind = string.Empty;
        var currentAction = "initializing";
        // Publishes a running snapshot with end time 0. Calls from the parallel loop happen under
        // scanLock, so the captured counters are read consistently.
        void UpdateProgress(string action = "")
        {
            if (!string.IsNullOrWhiteSpace(action))
            {
                currentAction = action;
            }

            SetScanDiagnostics(new RefreshScanDiagnostics(true, mode, source, startedAt, 0L, sw.ElapsedMilliseconds, itemCount, dueCount, refreshedCount, skippedNotDueCount, skippedNoDataCount, newCount, deletedCount, currentIndex, currentItemId, currentName, currentKind, currentAction, true, string.Empty));
        }

        // Changes captured locals only. Nothing is visible to readers until the next
        // UpdateProgress or FinishDiagnostics.
        void SetCurrent(RefreshItemInfo item, int index, string action)
        {
            currentIndex = index;
            currentItemId = item.ItemId;
            currentName = item.DisplayName;
            currentKind = item.Kind;
            currentAction = action;
        }

        // Stamps the end time and replaces the current action with "complete" or "failed". The
        // last item fields are kept, so a failed scan shows where it stopped.
        void FinishDiagnostics(bool success, string error)
        {
            SetScanDiagnostics(new RefreshScanDiagnostics(false, mode, source, startedAt, TranslationStore.NowUnixUtc(), sw.ElapsedMilliseconds, itemCount, dueCount, refreshedCount, skippedNotDueCount, skippedNoDataCount, newCount, deletedCount, currentIndex, currentItemId, currentName, currentKind, success ? "complete" : "failed", success, error));
        }

        try
        {
            UpdateProgress();
            var items = GetAllItemsWithTmdbId();
            var now = TranslationStore.NowUnixUtc();
            // Items whose last full check is older than this cutoff are due in a Full scan.
            // Example: with WaitDaysForExistingData = 7 and now = 1,700,000,000, the cutoff is
            // 1,699,395,200. A negative setting is clamped to 0, which makes the cutoff now
            // itself.
            var fullCutoff = now - (long)TimeSpan.FromDays(Math.Max(0, cfg.WaitDaysForExistingData)).TotalSeconds;
            // Sorting by WorkClass and then grouping keeps groups in ascending WorkClass order.
            // Each group runs in parallel, but a group finishes completely before the next one
            // starts.
            var ordered = items.OrderBy(i => i.WorkClass).ToList();
            itemCount = ordered.Count;

            // The new and deleted counts compare the live library with the tracked ids, ignoring
            // case. They feed only logging and diagnostics.
            var liveIds = ordered.Select(i => i.ItemId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var trackedIds = _store.GetTrackedItemIds();
            deletedCount = trackedIds.Except(liveIds, StringComparer.OrdinalIgnoreCase).Count();
            newCount = liveIds.Except(trackedIds, StringComparer.OrdinalIgnoreCase).Count();
            LocalCleanupResult cleanup;
            // Configuration is re-read inside the maintenance section because it may have changed
            // while the scan waited. The later loop uses this refreshed cfg. An uninstall throws
            // OperationCanceledException, which the catch below records as a failed scan.
            using (await _store.EnterMaintenanceAsync(cancellationToken).ConfigureAwait(false))
            {
                cfg = Plugin.Instance?.Configuration ?? throw new InvalidOperationException("Plugin unavailable.");
                if (Plugin.Instance.Uninstalling)
                {
                    throw new OperationCanceledException("Plugin is being uninstalled.");
                }
                // The store receives the live ids, the normalized language list and whether assets
                // are stored locally. What it removes is decided inside CleanupForConfiguration.
                cleanup = _store.CleanupForConfiguration(liveIds, NormalizeLanguages(cfg.Languages), IsLocalAssetStorage(cfg));
            }
            if (cleanup.TranslationsDeleted > 0 || cleanup.AssetsDeleted > 0 || cleanup.GenresDeleted > 0 || cleanup.AssetFilesDeleted > 0)
            {
                _logger.LogInformation("Multilang local cleanup translations={Translations} assets={Assets} genres={Genres} assetFiles={AssetFiles}", cleanup.TranslationsDeleted, cleanup.AssetsDeleted, cleanup.GenresDeleted, cleanup.AssetFilesDeleted);
            }
            _logger.LogInformation("Multilang refresh started mode={Mode} source={Source} items={Items} new={New} deleted={Deleted}", jobType, runSource, ordered.Count, newCount, deletedCount);

            var index = 0;
            UpdateProgress();
            var completed = 0;
            // Serializes the shared counters, completed, SetCurrent and progress reports, so
            // snapshots and percentages never interleave between parallel workers.
            var scanLock = new object();

            foreach (var group in ordered.GroupBy(item => item.WorkClass))
            {
                await Parallel.ForEachAsync(group, new ParallelOptions { MaxDegreeOfParallelism = MultilangConstants.RefreshConcurrency, CancellationToken = cancellationToken }, async (item, ct) =>
                {
                    ct.ThrowIfCancellationRequested();
                    // Shows the order in which items started, not the order they finish. It is
                    // used only in log lines.
                    var scanIndex = Interlocked.Increment(ref index);
                    var status = _store.GetFactsStatus(item.ItemId);
                    var isNew = !status.Exists;
                    // In a Full scan, an item is due when it has no facts or its last full check
                    // is older than the cutoff. Otherwise it falls through to NeedsLocalWork. A
                    // Missing scan asks whether facts are absent or the fetcher needs a refresh.
                    // Any other scan type asks only NeedsLocalWork.
                    var fullDue = jobType == RefreshJobType.Full && (!status.Exists || status.FullCheckedAt < fullCutoff);
                    var shouldRefresh = fullDue ||
                        (jobType == RefreshJobType.Missing
                            ? (!status.Exists || _fetcher.NeedsRefresh(item, cfg))
                            : _fetcher.NeedsLocalWork(item.ItemId, cfg));
                    if (!shouldRefresh)
                    {
                        Interlocked.Increment(ref skippedNotDueCount);
                        if (cfg.VerboseLogging && cfg.EnableLogging)
                        {
                            _logger.LogInformation("Multilang refresh skip [{Index}/{Total}] item={ItemId} name=\"{Name}\" kind={Kind} reason=not-due", scanIndex, ordered.Count, item.ItemId, item.DisplayName, item.Kind);
                        }

                        // Progress is completed items divided by the total. Example: the 3rd of 40
                        // items reports 7.5. Math.Max(1, ...) avoids dividing by zero on an empty
                        // library.
                        lock (scanLock)
                        {
                            SetCurrent(item, completed + 1, "skipped-not-due");
                            progress.Report(++completed * 100d / Math.Max(1, ordered.Count));
                            UpdateProgress();
                        }
                        return;
                    }

                    // This picks the job type to request. It is Full when the item is due for a
                    // full refresh or has no facts. Otherwise it is Missing when the scan itself
                    // was Full, which covers only local work, and Upgrade in every other case. For
                    // example, a Missing scan on an item that has facts and NeedsRefresh true
                    // requests Upgrade.
                    var mode = fullDue || !status.Exists ? RefreshJobType.Full : jobType == RefreshJobType.Full ? RefreshJobType.Missing : RefreshJobType.Upgrade;
                    Interlocked.Increment(ref dueCount);
                    Log(cfg.EnableLogging, LogLevel.Information, "Multilang refresh fetch [{Index}/{Total}] item={ItemId} name=\"{Name}\" kind={Kind} tmdb={TmdbId} mode={Mode} new={New}", scanIndex, ordered.Count, item.ItemId, item.DisplayName, item.Kind, item.TmdbId, mode, isNew);
                    // The coordinator passes the job type it actually runs into the delegate,
                    // which may differ from the requested mode, and the delegate uses that value.
                    // A false result is counted as skipped for lack of data.
                    var refreshed = await _coordinator.EnqueueAsync(item.ItemId, RefreshSourceTier.Background, item.WorkClass, mode, (actualJobType, c) => RefreshItemCoreAsync(item, actualJobType, c), ct).ConfigureAwait(false);
                    lock (scanLock)
                    {
                        if (refreshed)
                        {
                            refreshedCount++;
                        }
                        else
                        {
                            skippedNoDataCount++;
                        }

                        SetCurrent(item, completed + 1, refreshed ? "refreshed" : "skipped-no-data");
                        progress.Report(++completed * 100d / Math.Max(1, ordered.Count));
                        UpdateProgress();
                    }
                }).ConfigureAwait(false);
            }

            // This runs only after every group finishes without throwing. Because of that, the
            // scan start time is recorded only for successful scans, and it is the "now" captured
            // before the items were processed.
            using (await _store.EnterMaintenanceAsync(cancellationToken).ConfigureAwait(false))
            {
                if (Plugin.Instance.Uninstalling)
                {
                    throw new OperationCanceledException("Plugin is being uninstalled.");
                }
                _store.CleanupUnreferencedAssetFiles();
                _store.SetLastScanStarted(now);
            }
            sw.Stop();
            FinishDiagnostics(true, string.Empty);
            _logger.LogInformation("Multilang refresh complete mode={Mode} source={Source} elapsed={ElapsedMs}ms items={Items} due={Due} refreshed={Refreshed} skippedNotDue={SkippedNotDue} skippedNoData={SkippedNoData} new={New} deleted={Deleted}", jobType, runSource, sw.ElapsedMilliseconds, ordered.Count, dueCount, refreshedCount, skippedNotDueCount, skippedNoDataCount, newCount, deletedCount);
        }
        catch (Exception ex)
        {
            sw.Stop();
            FinishDiagnostics(false, ex.Message);
            throw;
        }
        finally
        {
            _coordinator.ScanMutex.Release();
        }
    }

    /// <summary>
    /// A manual refresh takes no ScanMutex and publishes no scan diagnostics. Each item is queued
    /// at Manual tier with Full requested, and results are only logged.
    /// </summary>
    public async Task RefreshItemAsync(Guid itemId, bool includeChildren, CancellationToken cancellationToken, Jellyfin.Database.Implementations.Entities.User? user)
    {
        var cfg = Plugin.Instance?.Configuration ?? throw new InvalidOperationException("Plugin configuration unavailable.");
        ValidateRefreshConfiguration(cfg);
        var root = _libraryManager.GetItemById(itemId);
        if (root is null)
        {
            Log(cfg.EnableLogging, LogLevel.Warning, "Manual refresh requested for missing item {ItemId}", itemId);
            return;
        }

        // Items are filtered through IsVisibleStandalone with the given user first. BuildItemInfos
        // then drops items without a resolvable TMDb context, so total counts only items that can
        // be refreshed.
        var itemsToRefresh = BuildItemInfos(GetItemAndChildren(root, includeChildren).Where(item => item.IsVisibleStandalone(user))).ToList();
        var total = itemsToRefresh.Count;
        var index = 0;
        _logger.LogInformation("Manual Multilang refresh started item={ItemId} name={Name} items={Items} includeChildren={IncludeChildren}", itemId, root.Name ?? string.Empty, total, includeChildren);
        foreach (var group in itemsToRefresh.OrderBy(item => item.WorkClass).GroupBy(item => item.WorkClass))
        {
            await Parallel.ForEachAsync(group, new ParallelOptions { MaxDegreeOfParallelism = MultilangConstants.RefreshConcurrency, CancellationToken = cancellationToken }, async (item, ct) =>
        {
            var scanIndex = Interlocked.Increment(ref index);
            Log(cfg.EnableLogging, LogLevel.Information, "Manual Multilang refresh fetch [{Index}/{Total}] item={ItemId} name=\"{Name}\" kind={Kind} tmdb={TmdbId}", scanIndex, total, item.ItemId, item.DisplayName, item.Kind, item.TmdbId);
            var refreshed = await _coordinator.EnqueueAsync(item.ItemId, RefreshSourceTier.Manual, item.WorkClass, RefreshJobType.Full, async (actualJobType, c) => await RefreshItemCoreAsync(item, actualJobType, c).ConfigureAwait(false), ct).ConfigureAwait(false);
            Log(cfg.EnableLogging, refreshed ? LogLevel.Information : LogLevel.Warning, "Manual Multilang refresh item {Status} [{Index}/{Total}] item={ItemId} name=\"{Name}\" kind={Kind}", refreshed ? "complete" : "skipped", scanIndex, total, item.ItemId, item.DisplayName, item.Kind);
        }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false when configuration is missing or invalid, when no usable ids remain, or when
    /// every id is skipped. Validation errors are swallowed here instead of being thrown.
    /// </summary>
    public bool EnqueueOnTheFlyMissing(IEnumerable<string> itemIds)
    {
        var cfg = Plugin.Instance?.Configuration;
        if (cfg is null)
        {
            return false;
        }
        try { ValidateRefreshConfiguration(cfg); }
        catch (InvalidOperationException) { return false; }

        var ids = itemIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Blank ids are dropped and duplicates removed, ignoring case, before this check.
        if (ids.Length == 0)
        {
            return false;
        }

        var existing = _store.GetExistingFactsItemIds(ids);
        var queued = false;
        // A small request is treated as on-the-fly work, while larger batches drop to Background.
        // Example: 3 distinct ids give OnTheFly and 6 give Background.
        var tier = ids.Length <= 5 ? RefreshSourceTier.OnTheFly : RefreshSourceTier.Background;
        foreach (var itemIdString in ids)
        {
            if (existing.Contains(itemIdString))
            {
                continue;
            }

            // Only 32-digit ids without hyphens ("N" format) are accepted. Other ids are skipped
            // silently.
            if (!Guid.TryParseExact(itemIdString, "N", out var id))
            {
                continue;
            }

            var baseItem = _libraryManager.GetItemById(id);
            if (baseItem is null)
            {
                continue;
            }

            var info = BuildItemInfos([baseItem]).FirstOrDefault();
            if (info is null)
            {
                continue;
            }

            // Set before the enqueue is started, so the method returns true even if that queued
            // work later returns false or faults.
            queued = true;
            // The task is discarded and runs on CancellationToken.None, detached from the caller.
            // Its failures surface only through the fault-only continuation that logs them.
            _ = _coordinator.EnqueueAsync(info.ItemId, tier, info.WorkClass, RefreshJobType.Full, async (actualJobType, ct) => await RefreshItemCoreAsync(info, actualJobType, ct).ConfigureAwait(false), CancellationToken.None)
                .ContinueWith(task =>
                {
                    if (task.Exception is not null)
                    {
                        _logger.LogWarning(task.Exception, "On-demand Multilang refresh failed for item={ItemId}", info.ItemId);
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
            _logger.LogInformation("Queued on-demand Multilang refresh item={ItemId} tier={Tier}", info.ItemId, tier);
        }

        return queued;
    }

    public RefreshItemInfo? GetRefreshItemInfo(Guid itemId)
    {
        var item = _libraryManager.GetItemById(itemId);
        // Null when the item does not exist or has no TMDb context that BuildItemInfos can
        // resolve.
        return item is null ? null : BuildItemInfos([item]).FirstOrDefault();
    }

    private async Task<bool> RefreshItemCoreAsync(RefreshItemInfo item, RefreshJobType jobType, CancellationToken cancellationToken)
    {
        // The lease is taken first and held until the fetch completes. The plugin state and
        // configuration are read after it is acquired, so a refresh that waited in the queue sees
        // current settings and any uninstall in progress.
        using var lease = await _store.EnterRefreshAsync(cancellationToken).ConfigureAwait(false);
        var plugin = Plugin.Instance ?? throw new InvalidOperationException("Plugin unavailable.");
        if (plugin.Uninstalling)
        {
            throw new OperationCanceledException("Plugin is being uninstalled.");
        }
        var cfg = plugin.Configuration;
        ValidateRefreshConfiguration(cfg);
        return await _fetcher.RefreshAsync(item, cfg, jobType, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks recursively for movies, series, seasons, episodes and box sets. Items without TMDb data
    /// fall out in BuildItemInfos.
    /// </summary>
    private List<RefreshItemInfo> GetAllItemsWithTmdbId()
    {
        return BuildItemInfos(_libraryManager.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [BaseItemKind.Movie, BaseItemKind.Series, BaseItemKind.Season, BaseItemKind.Episode, BaseItemKind.BoxSet],
            Recursive = true
        })).ToList();
    }

    /// <summary>
    /// Lazily maps items by runtime type name. Seasons and episodes carry their series' TMDb id,
    /// series need their own Tmdb id, and box sets prefer TmdbCollection over Tmdb. Any other type
    /// with a Tmdb id becomes a "movie", which also covers other item types among manual-refresh
    /// descendants. Items that match no case are skipped.
    /// </summary>
    private IEnumerable<RefreshItemInfo> BuildItemInfos(IEnumerable<BaseItem> items)
    {
        foreach (var item in items)
        {
            var itemId = TranslationStore.ToItemId32(item.Id);
            var typeName = item.GetType().Name;
            if (typeName.Equals("Season", StringComparison.OrdinalIgnoreCase))
            {
                if (TryResolveEpisodeContext(item, out var seriesTmdbId, out _, out _))
                {
                    // A season keeps its own IndexNumber as the season number and 0 as the episode
                    // number.
                    yield return new RefreshItemInfo(itemId, seriesTmdbId, "tvseason", RefreshWorkClass.Seasons, item.IndexNumber ?? 0, 0, string.Empty, item.Name ?? string.Empty);
                }
            }
            else if (typeName.Equals("Episode", StringComparison.OrdinalIgnoreCase))
            {
                if (TryResolveEpisodeContext(item, out var seriesTmdbId, out var seasonNumber, out var episodeNumber))
                {
                    yield return new RefreshItemInfo(itemId, seriesTmdbId, "tvepisode", RefreshWorkClass.Episodes, seasonNumber, episodeNumber, string.Empty, item.Name ?? string.Empty);
                }
            }
            else
            {
                // Null provider ids act as an empty map, so both lookups leave their values null.
                var providerIds = item.ProviderIds ?? new Dictionary<string, string>();
                providerIds.TryGetValue("Tmdb", out var tmdbId);
                providerIds.TryGetValue("TmdbCollection", out var tmdbCollectionId);

                // A series without a Tmdb id also fails the later branches, so it produces
                // nothing.
                if (typeName.Equals("Series", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(tmdbId))
                {
                    yield return new RefreshItemInfo(itemId, tmdbId.Trim(), "tv", RefreshWorkClass.Series, 0, 0, string.Empty, item.Name ?? string.Empty);
                }
                else if (typeName.Equals("BoxSet", StringComparison.OrdinalIgnoreCase))
                {
                    var collectionId = FirstNonEmpty(tmdbCollectionId, tmdbId);
                    if (!string.IsNullOrWhiteSpace(collectionId))
                    {
                        yield return new RefreshItemInfo(itemId, collectionId.Trim(), "collection", RefreshWorkClass.Collections, 0, 0, string.Empty, item.Name ?? string.Empty);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(tmdbId))
                {
                    // The movie entry also carries its trimmed TMDb collection id, which stays
                    // null when absent.
                    yield return new RefreshItemInfo(itemId, tmdbId.Trim(), "movie", RefreshWorkClass.Movies, 0, 0, string.Empty, item.Name ?? string.Empty, tmdbCollectionId?.Trim());
                }
            }
        }
    }

    /// <summary>
    /// The root always comes first. With includeChildren set, every descendant found by a recursive
    /// ParentId query follows it.
    /// </summary>
    private List<BaseItem> GetItemAndChildren(BaseItem root, bool includeChildren)
    {
        var result = new List<BaseItem> { root };
        if (!includeChildren)
        {
            return result;
        }

        result.AddRange(_libraryManager.GetItemList(new InternalItemsQuery { ParentId = root.Id, Recursive = true }));
        return result;
    }

    /// <summary>
    /// Succeeds only with a positive season number, a positive episode number for episodes, a
    /// series that can be found, and a non-blank Tmdb id on that series. Example: S02E05 gives
    /// season 2 and episode 5. A season numbered 0 returns false.
    /// </summary>
    private bool TryResolveEpisodeContext(BaseItem item, out string seriesTmdbId, out int seasonNumber, out int episodeNumber)
    {
        seriesTmdbId = string.Empty;
        seasonNumber = item.ParentIndexNumber ?? 0;
        episodeNumber = item.IndexNumber ?? 0;
        var isSeason = item.GetType().Name.Equals("Season", StringComparison.OrdinalIgnoreCase);
        // The conditional binds last, so a season gets null here. An episode uses its SeasonId
        // property, or its ParentId when that property is absent or empty.
        var seasonId = isSeason ? (Guid?)null : TryGetGuid(item, "SeasonId") ?? (item.ParentId != Guid.Empty ? (Guid?)item.ParentId : null);
        var seriesId = TryGetGuid(item, "SeriesId") ?? (isSeason && item.ParentId != Guid.Empty ? (Guid?)item.ParentId : null);
        var season = isSeason ? item : seasonId is Guid sid ? _libraryManager.GetItemById(sid) : null;
        // When no SeriesId was found, the series is taken as the parent of the resolved season.
        seriesId ??= season?.ParentId is Guid pid && pid != Guid.Empty ? (Guid?)pid : null;
        var series = seriesId is Guid id ? _libraryManager.GetItemById(id) : null;

        if (isSeason)
        {
            // A season stores its own number in IndexNumber, not ParentIndexNumber.
            seasonNumber = item.IndexNumber ?? 0;
        }

        if (seasonNumber <= 0 || (!isSeason && episodeNumber <= 0) || series is null)
        {
            return false;
        }

        if (!(series.ProviderIds ?? new Dictionary<string, string>()).TryGetValue("Tmdb", out var tmdbId) || string.IsNullOrWhiteSpace(tmdbId))
        {
            return false;
        }

        seriesTmdbId = tmdbId.Trim();
        return true;
    }

    /// <summary>
    /// Reads the named property by reflection, so types without it yield null. The property may
    /// hold a Guid or a parsable string, and an empty Guid also becomes null.
    /// </summary>
    private static Guid? TryGetGuid(BaseItem item, string propertyName)
    {
        var value = item.GetType().GetProperty(propertyName)?.GetValue(item);
        return value switch
        {
            Guid guid when guid != Guid.Empty => guid,
            string text when Guid.TryParse(text, out var guid) && guid != Guid.Empty => guid,
            _ => null
        };
    }

    /// <summary>
    /// Gates only the calls that go through this helper. Scan start, completion and cleanup lines
    /// call _logger directly and are always written.
    /// </summary>
    private void Log(bool enabled, LogLevel level, string message, params object[] args)
    {
        if (enabled)
        {
            _logger.Log(level, message, args);
        }
    }

    private static void ValidateRefreshConfiguration(PluginConfiguration cfg)
    {
        // A provider counts as a metadata provider only when its MetadataOrder is zero or more.
        var metadataProviders = cfg.Providers
            .Where(p => p.MetadataOrder >= 0)
            .OrderBy(p => p.MetadataOrder)
            .Select(p => p.Id)
            .ToArray();
        if (!metadataProviders.Contains("tmdb", StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("TMDb must be enabled as a metadata provider before refresh can run.");
        }
        if (string.IsNullOrWhiteSpace(cfg.TmdbApiKey))
        {
            throw new InvalidOperationException("TMDb API key is required before refresh can run.");
        }
        if (NormalizeLanguages(cfg.Languages).Length == 0)
        {
            throw new InvalidOperationException("At least one Multilang language must be configured before refresh can run.");
        }
    }

    /// <summary>
    /// Trims entries, drops blanks and removes duplicates ignoring case, keeping the first
    /// spelling. Example: [" en ", "EN", "", "fr"] gives ["en", "fr"].
    /// </summary>
    private static string[] NormalizeLanguages(IEnumerable<string> languages)
    {
        return languages
            .Select(l => (l ?? string.Empty).Trim())
            .Where(l => l.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool IsLocalAssetStorage(PluginConfiguration cfg)
    {
        // Any other AssetStorageMode value, including empty, means non-local storage.
        return string.Equals(cfg.AssetStorageMode, "local", StringComparison.OrdinalIgnoreCase);
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first non-blank value untrimmed, or an empty string; callers trim the
        // result.
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
    }
}
