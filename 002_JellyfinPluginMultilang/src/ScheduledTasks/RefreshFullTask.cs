/*
 * Registers a Jellyfin scheduled task for a full refresh. When the server runs it, ExecuteAsync
 * passes the server's progress reporter and cancellation token to RefreshService.RunScanAsync with
 * job type Full and the label "ScheduledTask", so the work and progress reporting happen in that
 * service. By default it runs every Sunday at 04:00.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.Multilang.Services.Refresh;
using MediaBrowser.Model.Tasks;

namespace Jellyfin.Plugin.Multilang.ScheduledTasks {
    /// <summary>Weekly full refresh: items whose data is older than the configured wait are fetched again.</summary>
    public sealed class RefreshFullTask : IScheduledTask {
        private readonly RefreshService _refreshService;

        public RefreshFullTask(RefreshService refreshService) {
            _refreshService = refreshService;
        }

        public string Name => "Multilang: Full refresh";
        public string Key => "MultilangRefreshFull";
        public string Description => "Fetches translations and artwork again for items whose data is due for renewal.";
        public string Category => "Multilang";

        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() {
            return new[] {
                new TaskTriggerInfo { Type = TaskTriggerInfoType.WeeklyTrigger, DayOfWeek = DayOfWeek.Sunday, TimeOfDayTicks = TimeSpan.FromHours(4).Ticks }
            };
        }

        public Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken) =>
            _refreshService.RunScanAsync(RefreshJobType.Full, progress, cancellationToken, "ScheduledTask");
    }
}
