using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.WatchOrders.Services;
using Jellyfin.Plugin.WatchOrders.Services.Injection;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.WatchOrders.ScheduledTasks;

public sealed class InjectStartupTask : IScheduledTask, IConfigurableScheduledTask
{
    private readonly IApplicationPaths paths;
    private readonly ILogger<InjectStartupTask> logger;

    public InjectStartupTask(IApplicationPaths paths, ILogger<InjectStartupTask> logger)
    {
        this.paths = paths;
        this.logger = logger;
    }

    public string Name => "Watch Orders: Native order support";
    public string Key => "WatchOrdersInjectWebScript";
    public string Description => "Preserves configured order in native Watch Orders folders.";
    public string Category => "Watch Orders";
    public bool IsHidden => true;
    public bool IsEnabled => true;
    public bool IsLogged => false;

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() => [new TaskTriggerInfo { Type = TaskTriggerInfoType.StartupTrigger }];

    public Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
        var tag = "<script defer src=\"../WatchOrders/inject.js?v=" + Uri.EscapeDataString(version) + "\"></script>";
        WebScriptInjector.EnsureInjected(paths.WebPath, tag, logger);
        progress.Report(100);
        return Task.CompletedTask;
    }
}
