/*
 * Immutable records that bundle a refresh snapshot, with queue contents, the progress and counters
 * of a scan, and provider HTTP data, into one RefreshDiagnostics value.
 */
namespace Jellyfin.Plugin.Multilang.Services.Refresh;

public sealed record RefreshQueueDiagnostics(
    int QueuedCount,
    RefreshQueueEntry[] Queued,
    RefreshQueueEntry[] ActiveItems,
    RefreshRecentItem[] Recent);

/// <summary>
/// Holds a scan's running flag, timing, per-outcome item counts and the item currently being
/// processed, with Success and Error for the outcome.
/// </summary>
public sealed record RefreshScanDiagnostics(
    bool Running,
    string Mode,
    string Source,
    long StartedAt,
    long FinishedAt,
    long ElapsedMs,
    int Items,
    int Due,
    int Refreshed,
    int SkippedNotDue,
    int SkippedNoData,
    int New,
    int Deleted,
    int CurrentIndex,
    string CurrentItemId,
    string CurrentName,
    string CurrentKind,
    string CurrentAction,
    bool Success,
    string Error);

/// <summary>
/// ProviderHttp is typed as object, so any shape of provider data fits here.
/// </summary>
public sealed record RefreshDiagnostics(
    long LastScanStarted,
    RefreshScanDiagnostics Scan,
    RefreshQueueDiagnostics Queue,
    object ProviderHttp);
