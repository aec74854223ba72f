// Stands in for the media server that loads the two plug-ins: it creates each Plugin, calls their
// IPluginServiceRegistrators, provides the server services they take (the stand-ins in this
// folder), starts the hosted services, runs startup tasks and serves the controllers plus the
// server routes in HostRoutes.cs and ItemsRoutes.cs.
// Start: dotnet run --project stubs/JellyfinHost -- --data <folder> --urls http://127.0.0.1:8096
using System.Reflection;
using JellyfinHost;
using JellyfinHost.Providers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Http;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.Tasks;

string[] pluginAssemblyNames = ["Jellyfin.Plugin.WatchOrders", "Jellyfin.Plugin.Multilang"];

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? "data");
var paths = new ServerPaths(dataDir);
foreach (var dir in new[] { paths.DataPath, paths.PluginConfigurationsPath, paths.CachePath, paths.WebPath })
{
    Directory.CreateDirectory(dir);
}

// The web client stand-in: copied into the data folder once, where the plug-ins patch index.html.
foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "web")))
{
    var target = Path.Combine(paths.WebPath, Path.GetFileName(file));
    if (!File.Exists(target))
    {
        File.Copy(file, target);
    }
}

var config = new ServerConfigurationManager(paths);
var serverHost = new ServerHost();
var library = new LibraryManager(config);
var users = new UserManager(dataDir);
var userData = new UserDataManager();
var localization = new Localization();
var xml = new JellyfinHost.XmlSerializer();
// The plug-ins are loaded by the fixed assembly names above, whereas the server finds plug-ins by
// scanning its plugins folder.
var pluginAssemblies = pluginAssemblyNames.Select(name => Assembly.Load(name)).ToArray();
var pluginTypes = pluginAssemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract).ToArray();
var plugins = pluginTypes.Where(t => typeof(IPlugin).IsAssignableFrom(t))
    .Select(t => (IPlugin)Activator.CreateInstance(t, paths, xml)!).ToArray();

var services = builder.Services;
services.AddSingleton<IApplicationPaths>(paths);
services.AddSingleton<MediaBrowser.Common.Configuration.IConfigurationManager>(config);
services.AddSingleton<IServerApplicationHost>(serverHost);
services.AddSingleton(library).AddSingleton<ILibraryManager>(library);
services.AddSingleton(users).AddSingleton<IUserManager>(users);
services.AddSingleton(userData).AddSingleton<IUserDataManager>(userData);
services.AddSingleton<SessionManager>().AddSingleton<ISessionManager>(sp => sp.GetRequiredService<SessionManager>());
services.AddSingleton<IAuthorizationContext, AuthorizationContext>();
services.AddAuthentication(JellyfinHost.AuthenticationHandler.Scheme)
    .AddScheme<AuthenticationSchemeOptions, JellyfinHost.AuthenticationHandler>(JellyfinHost.AuthenticationHandler.Scheme, null);
services.AddSingleton<ILocalizationManager>(localization);
services.AddHttpClient();
// TMDB and fanart.tv requests go to the replacement (Providers/), by default this host itself.
var providersUrl = new Uri(builder.Configuration["providers-url"] ?? (builder.Configuration["urls"] ?? "http://127.0.0.1:5000").Split(';')[0]);
// Every HttpClient made by the factory gets the redirect handler, so requests to TMDB and
// fanart.tv reach ProviderReplacement here instead of the real services the server would call.
services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.AdditionalHandlers.Add(new ProviderRedirectHandler(providersUrl))));
foreach (var plugin in plugins)
{
    services.AddSingleton(plugin.GetType(), plugin);
}

foreach (var registrator in pluginTypes.Where(t => typeof(IPluginServiceRegistrator).IsAssignableFrom(t)))
{
    ((IPluginServiceRegistrator)Activator.CreateInstance(registrator)!).RegisterServices(services, serverHost);
}

// The plug-ins' hosted services, wrapped so the log shows each start.
foreach (var hosted in services.Where(d => d.ServiceType == typeof(IHostedService) && pluginAssemblies.Contains(d.ImplementationType?.Assembly)).ToArray())
{
    services.Remove(hosted);
    services.AddSingleton<IHostedService>(sp => new LoggedHostedService(
        (IHostedService)ActivatorUtilities.CreateInstance(sp, hosted.ImplementationType!), sp.GetRequiredService<ILogger<LoggedHostedService>>()));
}

services.AddControllers().AddJsonOptions(o => HostRoutes.UseServerJson(o.JsonSerializerOptions));
services.ConfigureHttpJsonOptions(o => HostRoutes.UseServerJson(o.SerializerOptions));

var app = builder.Build();

// The static services the server gives every BaseItem and Folder.
BaseItem.Logger = app.Services.GetRequiredService<ILogger<BaseItem>>();
BaseItem.LibraryManager = library;
BaseItem.ItemRepository = library;
BaseItem.ConfigurationManager = config;
BaseItem.LocalizationManager = localization;
BaseItem.UserDataManager = userData;
CollectionFolder.XmlSerializer = xml;
Video.RecordingsManager = new RecordingsManager();
// The library comes from library.json in the data folder rather than from the server's database.
library.Load(Path.Combine(dataDir, "library.json"));

app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(paths.WebPath), RequestPath = "/web" });
app.UseStaticFiles(new StaticFileOptions { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(paths.WebPath), RequestPath = "/web" });
app.MapControllers();
app.MapHostRoutes(plugins);
app.MapItemsRoutes();
app.MapProviderReplacement(dataDir);

app.Lifetime.ApplicationStarted.Register(() =>
{
    config.Network.InternalHttpPort = new Uri(app.Urls.First()).Port;
    _ = Task.Run(async () =>
    {
        var log = app.Services.GetRequiredService<ILogger<IScheduledTask>>();
        // Only tasks whose default triggers include a startup trigger run, one after another; a
        // failure is logged and the next task still starts. Interval and daily triggers are never
        // scheduled here, unlike in the server.
        foreach (var task in app.Services.GetServices<IScheduledTask>().Where(t => t.GetDefaultTriggers().Any(g => g.Type == TaskTriggerInfoType.StartupTrigger)))
        {
            log.LogInformation("Running startup task {Key} ({Name})", task.Key, task.Name);
            try
            {
                await task.ExecuteAsync(new Progress<double>(), app.Lifetime.ApplicationStopping);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Startup task {Key} failed", task.Key);
            }
        }

        log.LogInformation("Startup tasks finished");
    });
});

app.Run();

internal sealed class LoggedHostedService(IHostedService inner, ILogger<LoggedHostedService> log) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        log.LogInformation("Starting hosted service {Name}", inner.GetType().FullName);
        await inner.StartAsync(cancellationToken);
        log.LogInformation("Started hosted service {Name}", inner.GetType().FullName);
    }

    public Task StopAsync(CancellationToken cancellationToken) => inner.StopAsync(cancellationToken);
}
