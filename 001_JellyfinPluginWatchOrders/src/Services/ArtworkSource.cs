/*
 * Decides whether an artwork value is acceptable: empty, a GUID, or a restricted HTTPS image URL.
 */
using System;
using System.Security.Cryptography;

namespace Jellyfin.Plugin.WatchOrders.Services;

public static class ArtworkSource
{
    public const string ValidationMessage =
        "Artwork must be a Jellyfin item ID or an HTTPS image URL from image.tmdb.org or m.media-amazon.com.";

    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || Guid.TryParse(value, out _))
        {
            return true;
        }

        // Every check must pass: absolute HTTPS URL, default port, no user info, and a host that
        // is exactly one of the two listed names.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort
            && uri.UserInfo.Length == 0
            && uri.Host is "image.tmdb.org" or "m.media-amazon.com";
    }
}
