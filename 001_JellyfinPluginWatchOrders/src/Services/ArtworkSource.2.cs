using System;

namespace Jellyfin.Plugin.WatchOrders.Services;

/// <summary>
/// Validates artwork references shared by the replacement root and replaced entries.
/// </summary>
public static class ArtworkSource
{
    /// <summary>
    /// Gets the shared validation message.
    /// </summary>
    public const string ValidationMessage =
        "Artwork must be a Jellyfin item ID or an HTTPS image URL from image.tmdb.org or m.media-amazon.com.";

    /// <summary>
    /// Determines whether an artwork source is empty, a Jellyfin item ID, or an exact approved image host.
    /// </summary>
    /// <param name="value">The artwork source.</param>
    /// <returns>True when the source is valid.</returns>
    public static bool IsValid(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || Guid.TryParse(value, out _))
        {
            return true;
        }

        return Uri.TryCreate(value, UriKind.Absolute, out var result)
            && result.Scheme == Uri.UriSchemeHttps
            && result.IsDefaultPort
            && result.UserInfo.Length == 0
            && result.Host is "image.tmdb.org" or "m.media-amazon.com";
    }
}
