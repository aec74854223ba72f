/*
 * Hidden startup task that adds the plugin's web script tag to the web client's index.html. The
 * tag carries the assembly version, so a new version changes the tag and EnsureInjected replaces
 * the old block.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.WatchOrders.Services.Injection;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.WatchOrders.ScheduledTasks;

public sealed class InjectStartupTask : IScheduledTask, IConfigurableScheduledTask
{
    private readonly IApplicationPaths _paths;
    private readonly ILogger<InjectStartupTask> _logger;

    public InjectStartupTask(IApplicationPaths paths, ILogger<InjectStartupTask> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public string Name => "Watch Orders: Native order support";
    public string Key => "WatchOrdersInjectWebScript";
    public string Description => "Preserves configured order in native Watch Orders folders.";
    public string Category => "Watch Orders";
    /// <summary>
    /// Hidden, always enabled and not logged, so it runs at every startup without appearing in the
    /// task list.
    /// </summary>
    public bool IsHidden => true;
    public bool IsEnabled => true;
    public bool IsLogged => false;

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        return new[] { new TaskTriggerInfo { Type = TaskTriggerInfoType.StartupTrigger } };
    }

    public Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        // Falls back to "0" when the assembly has no version, which keeps the query string
        // non-empty.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
        // The version is escaped for the URL, and the path is relative to the web client's page.
        var script = "<script defer src=\"../WatchOrders/inject.js?v=" + Uri.EscapeDataString(version) + "\"></script>";
        WebScriptInjector.EnsureInjected(_paths.WebPath, script, _logger);
        progress.Report(100);
        return Task.CompletedTask;
    }
}
