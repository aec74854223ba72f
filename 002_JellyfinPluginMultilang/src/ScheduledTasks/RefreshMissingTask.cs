/*
 * Registers a Jellyfin scheduled task for the daily refresh of missing data. When the server runs
 * it, ExecuteAsync passes the server's progress reporter and cancellation token to
 * RefreshService.RunScanAsync with job type Missing and the label "ScheduledTask", so the scan and
 * its progress happen in that service.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.Multilang.Services.Refresh;
using MediaBrowser.Model.Tasks;

namespace Jellyfin.Plugin.Multilang.ScheduledTasks {
    /// <summary>Daily refresh of the library items whose Multilang data is missing or due.</summary>
    public sealed class RefreshMissingTask : IScheduledTask {
        private readonly RefreshService _refreshService;

        public RefreshMissingTask(RefreshService refreshService) {
            _refreshService = refreshService;
        }

        public string Name => "Multilang: Refresh missing data";
        public string Key => "MultilangRefreshMissing";
        public string Description => "Fetches translations and artwork for new items and items with missing data.";
        public string Category => "Multilang";

        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() {
            // TimeOfDayTicks counts from midnight, so TimeSpan.FromHours(3).Ticks (108,000,000,000
            // ticks) means 03:00; on Sundays this starts an hour before the full refresh's 04:00
            // default.
            return new[] {
                new TaskTriggerInfo { Type = TaskTriggerInfoType.DailyTrigger, TimeOfDayTicks = TimeSpan.FromHours(3).Ticks }
            };
        }

        public Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken) =>
            _refreshService.RunScanAsync(RefreshJobType.Missing, progress, cancellationToken, "ScheduledTask");
    }
}
