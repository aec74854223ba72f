namespace Jellyfin.Plugin.Multilang.Data;

/// <summary>
/// One image remembered by the plugin.
/// </summary>
/// <param name="Language">Language code this asset was fetched for.</param>
/// <param name="Kind">The image kind name (Primary, Backdrop, ...), kept as a string.</param>
/// <param name="Path">Filesystem path of the downloaded image.</param>
/// <param name="SourceUrl">The remote URL it came from.</param>
/// <param name="Provider">Provider that supplied it.</param>
public sealed record StoredAsset(string Language, string Kind, string Path, string SourceUrl, string Provider);
