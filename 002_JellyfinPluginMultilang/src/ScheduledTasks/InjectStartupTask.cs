/*
 * Registers a hidden, unlogged task that fires when the server starts. It builds a script tag from
 * this assembly's version and passes it, with the server's web folder path and the logger, to
 * WebScriptInjector. All the work happens synchronously.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.Multilang.Services.Injection;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Multilang.ScheduledTasks {
    /// <summary>
    /// Hidden startup task that adds Multilang's script tag to the web client's index.html. The tag
    /// carries the assembly version, so a new version replaces the old block.
    /// </summary>
    public sealed class InjectStartupTask : IScheduledTask, IConfigurableScheduledTask {
        private readonly IApplicationPaths _paths;
        private readonly ILogger<InjectStartupTask> _logger;

        public InjectStartupTask(IApplicationPaths paths, ILogger<InjectStartupTask> logger) {
            _paths = paths;
            _logger = logger;
        }

        public string Name => "Multilang: Web client integration";
        public string Key => "MultilangInjectWebScript";
        public string Description => "Lets the web client show Multilang titles, overviews and artwork.";
        public string Category => "Multilang";
        public bool IsHidden => true;
        public bool IsEnabled => true;
        public bool IsLogged => false;

        /// <summary>
        /// A single startup trigger, so the tag is checked each time the server starts.
        /// </summary>
        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() {
            return new[] { new TaskTriggerInfo { Type = TaskTriggerInfoType.StartupTrigger } };
        }

        public Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken) {
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
            var script = "<script defer src=\"../Multilang/inject.js?v=" + Uri.EscapeDataString(version) + "\"></script>";
            WebScriptInjector.EnsureInjected(_paths.WebPath, script, _logger);
            // Injection has already finished by this point, so full progress is reported and a
            // completed task is returned.
            progress.Report(100);
            return Task.CompletedTask;
        }
    }
}
