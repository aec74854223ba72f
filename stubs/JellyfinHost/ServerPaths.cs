// Stands in for the server's application paths (IServerApplicationPaths): every folder lies under
// the data folder given with --data; WebPath is <data>/web.
using MediaBrowser.Controller;

namespace JellyfinHost;

public sealed class ServerPaths : IServerApplicationPaths
{
    public ServerPaths(string root) => ProgramDataPath = root;

    public string ProgramDataPath { get; }
    /// <summary>
    /// The web folder is fixed under the data folder here, whereas the server takes the web client
    /// folder as a separate path.
    /// </summary>
    public string WebPath => Path.Combine(ProgramDataPath, "web");
    public string DataPath => Path.Combine(ProgramDataPath, "data");
    public string PluginsPath => Path.Combine(ProgramDataPath, "plugins");
    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");
    /// <summary>
    /// The cache folder is fixed here, whereas the server takes it as a separate, configurable
    /// path.
    /// </summary>
    public string CachePath => Path.Combine(ProgramDataPath, "cache");
    public string RootFolderPath => Path.Combine(ProgramDataPath, "root");
    public string TempDirectory => throw new NotImplementedException();
    public string DefaultUserViewsPath => throw new NotImplementedException();
    public string PeoplePath => throw new NotImplementedException();
    public string GenrePath => throw new NotImplementedException();
    public string MusicGenrePath => throw new NotImplementedException();
    public string StudioPath => throw new NotImplementedException();
    public string YearPath => throw new NotImplementedException();
    public string UserConfigurationDirectoryPath => throw new NotImplementedException();
    public string DefaultInternalMetadataPath => throw new NotImplementedException();
    public string InternalMetadataPath => throw new NotImplementedException();
    public string VirtualInternalMetadataPath => throw new NotImplementedException();
    public string ArtistsPath => throw new NotImplementedException();
    public string ProgramSystemPath => throw new NotImplementedException();
    public string ImageCachePath => throw new NotImplementedException();
    public string LogDirectoryPath => throw new NotImplementedException();
    public string ConfigurationDirectoryPath => throw new NotImplementedException();
    public string SystemConfigurationFilePath => throw new NotImplementedException();
    public string VirtualDataPath => throw new NotImplementedException();
    public string TrickplayPath => throw new NotImplementedException();
    public string BackupPath => throw new NotImplementedException();
    public void MakeSanityCheckOrThrow() => throw new NotImplementedException();
    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false) => throw new NotImplementedException();
}
