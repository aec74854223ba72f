/*
 * Starts the plugin host as a separate dotnet process and shares it across the tests of a
 * collection. The constructor copies the built data folder into a new temp directory. Start then
 * picks a free loopback port, launches the host on that folder and URL, and blocks until the host
 * reports that startup has finished or it exits. Output from both console streams goes into one
 * log, kept under a lock, which Log and the error messages expose. RestartAsync and Dispose both
 * go through Stop, and Dispose then deletes the copied folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Jellyfin.Plugins.Tests;

/// <summary>
/// Runs the stand-in host (stubs/JellyfinHost) as its own process on a free 127.0.0.1 port, on a
/// fresh copy of the test data folder; ready once its startup tasks have run.
/// </summary>
public sealed class HostFixture : IDisposable
{
    /// <summary>
    /// Written from the output and error event threads while tests read it, so every access takes a
    /// lock on the builder itself.
    /// </summary>
    private readonly StringBuilder _log = new();
    private Process? _process;

    public HostFixture()
    {
        DataDir = Directory.CreateTempSubdirectory("jellyfin-host-").FullName;
        // Each fixture works on its own copy of the data, because tests change it; the source
        // folder must exist next to the test assembly.
        CopyDirectory(Path.Combine(AppContext.BaseDirectory, "data"), DataDir);
        Start();
    }

    public string DataDir { get; }

    public Uri BaseUrl { get; private set; } = null!;

    /// <summary>Everything the host has written to its console so far.</summary>
    public string Log
    {
        get { lock (_log) { return _log.ToString(); } }
    }

    /// <summary>A client for the host; with a token it signs in as the server's clients do.</summary>
    public HttpClient Client(string? token = null)
    {
        var client = new HttpClient { BaseAddress = BaseUrl };
        if (token is not null)
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"MediaBrowser Token=\"{token}\"");
        }

        return client;
    }

    /// <summary>Stops the host and starts it again on the same data folder.</summary>
    public Task RestartAsync()
    {
        // Runs synchronously and returns an already completed task; Start picks a new port, so
        // BaseUrl changes after a restart.
        Stop();
        Start();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        Stop();
        // Stop runs first so the host process is gone before its data folder is deleted
        // recursively.
        Directory.Delete(DataDir, true);
    }

    private void Start()
    {
        // Binding port 0 makes the OS choose an unused port, which is read back and then released
        // so the host can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");

        var ready = new TaskCompletionSource();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // BaseUrl keeps its trailing slash so relative request paths append to it, while --urls
        // gets the same address without the slash.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "JellyfinHost.dll"), "--data", DataDir, "--urls", BaseUrl.ToString().TrimEnd('/') })
        {
            start.ArgumentList.Add(arg);
        }

        _process = new Process { StartInfo = start, EnableRaisingEvents = true };
        DataReceivedEventHandler collect = (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            lock (_log)
            {
                _log.AppendLine(e.Data);
            }

            // Readiness depends on this exact text, compared ordinally; without it Start waits the
            // full 60 seconds and throws.
            if (e.Data.Contains("Startup tasks finished", StringComparison.Ordinal))
            {
                ready.TrySetResult();
            }
        };
        _process.OutputDataReceived += collect;
        _process.ErrorDataReceived += collect;
        // An exit before readiness ends the wait at once with the log so far; after readiness,
        // TrySetException has no effect.
        _process.Exited += (_, _) => ready.TrySetException(new InvalidOperationException("The host exited:\n" + Log));
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // If the host exited, Wait rethrows the InvalidOperationException inside an
        // AggregateException; on timeout the process is stopped before the TimeoutException.
        if (!ready.Task.Wait(TimeSpan.FromSeconds(60)))
        {
            Stop();
            throw new TimeoutException("The host did not finish starting:\n" + Log);
        }
    }

    private void Stop()
    {
        if (_process is { HasExited: false })
        {
            // Kill(true) also ends the host's child processes, and WaitForExit keeps a restart or
            // the folder delete from overlapping with the dying process.
            _process.Kill(true);
            _process.WaitForExit();
        }

        _process?.Dispose();
        _process = null;
    }

    private static void CopyDirectory(string source, string target)
    {
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            // Replace maps each path under the source to the same relative path under the target;
            // all directories are created before any file is copied into them.
            Directory.CreateDirectory(dir.Replace(source, target));
        }

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, file.Replace(source, target));
        }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
}
