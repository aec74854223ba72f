// Stands in for the server application (IServerApplicationHost: its local API address) and its
// configuration manager (IServerConfigurationManager: default server configuration, the network
// configuration with the port the host listens on).
using MediaBrowser.Common;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Events;
using MediaBrowser.Common.Net;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Configuration;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Reflection;

namespace JellyfinHost;

public sealed class ServerHost : IServerApplicationHost
{
    /// <summary>
    /// A null scheme or port stays empty here. For example, GetLocalApiUrl("localhost") gives
    /// "://localhost:". The server instead falls back to http or https and to its listening port,
    /// and it appends the configured base URL.
    /// </summary>
    public string GetLocalApiUrl(string hostname, string? scheme = null, int? port = null) => $"{scheme}://{hostname}:{port}";

    public int HttpPort => throw new NotImplementedException();
    public bool CoreStartupHasCompleted => throw new NotImplementedException();
    public int HttpsPort => throw new NotImplementedException();
    public bool ListenWithHttps => throw new NotImplementedException();
    public string FriendlyName => throw new NotImplementedException();
    public string RestoreBackupPath { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public string GetSmartApiUrl(HttpRequest request) => throw new NotImplementedException();
    public string GetSmartApiUrl(IPAddress remoteAddr) => throw new NotImplementedException();
    public string GetSmartApiUrl(string hostname) => throw new NotImplementedException();
    public string GetApiUrlForLocalAccess(IPAddress? ipAddress = null, bool allowHttps = true) => throw new NotImplementedException();
    public string ExpandVirtualPath(string path) => throw new NotImplementedException();
    public string ReverseVirtualPath(string path) => throw new NotImplementedException();
    public event EventHandler? HasPendingRestartChanged;
    public string Name => throw new NotImplementedException();
    public string SystemId => throw new NotImplementedException();
    public bool HasPendingRestart => throw new NotImplementedException();
    public bool ShouldRestart { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public Version ApplicationVersion => throw new NotImplementedException();
    public IServiceProvider? ServiceProvider { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public string ApplicationVersionString => throw new NotImplementedException();
    public string ApplicationUserAgent => throw new NotImplementedException();
    public string ApplicationUserAgentAddress => throw new NotImplementedException();
    public IEnumerable<Assembly> GetApiPluginAssemblies() => throw new NotImplementedException();
    public void NotifyPendingRestart() => throw new NotImplementedException();
    public IReadOnlyCollection<T> GetExports<T>(bool manageLifetime = true) => throw new NotImplementedException();
    public IReadOnlyCollection<T> GetExports<T>(CreationDelegateFactory defaultFunc, bool manageLifetime = true) => throw new NotImplementedException();
    public IEnumerable<Type> GetExportTypes<T>() => throw new NotImplementedException();
    public T Resolve<T>() => throw new NotImplementedException();
    public void Init(Microsoft.Extensions.DependencyInjection.IServiceCollection serviceCollection) => throw new NotImplementedException();
}

public sealed class ServerConfigurationManager : IServerConfigurationManager
{
    public ServerConfigurationManager(ServerPaths paths) => ApplicationPaths = paths;

    public IServerApplicationPaths ApplicationPaths { get; }
    /// <summary>
    /// Both configurations are fresh defaults held only in memory. Nothing is read from or saved to
    /// a configuration folder as the server does.
    /// </summary>
    public ServerConfiguration Configuration { get; } = new();
    public NetworkConfiguration Network { get; } = new();
    public IApplicationPaths CommonApplicationPaths => throw new NotImplementedException();
    public BaseApplicationConfiguration CommonConfiguration => throw new NotImplementedException();
    /// <summary>
    /// Only the "network" key is served here; the server returns the stored configuration for any
    /// registered key.
    /// </summary>
    public object GetConfiguration(string key) => key == "network" ? Network : throw new NotImplementedException();

    public event EventHandler<ConfigurationUpdateEventArgs>? NamedConfigurationUpdating;
    public event EventHandler<EventArgs>? ConfigurationUpdated;
    public event EventHandler<ConfigurationUpdateEventArgs>? NamedConfigurationUpdated;
    public void SaveConfiguration() => throw new NotImplementedException();
    public void ReplaceConfiguration(BaseApplicationConfiguration newConfiguration) => throw new NotImplementedException();
    public void RegisterConfiguration<T>() where T : IConfigurationFactory => throw new NotImplementedException();
    public ConfigurationStore[] GetConfigurationStores() => throw new NotImplementedException();
    public Type GetConfigurationType(string key) => throw new NotImplementedException();
    public void SaveConfiguration(string key, object configuration) => throw new NotImplementedException();
    public void AddParts(IEnumerable<IConfigurationFactory> factories) => throw new NotImplementedException();
}
