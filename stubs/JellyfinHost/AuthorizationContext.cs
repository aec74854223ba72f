// Stands in for the server's authorization context (IAuthorizationContext): reads the access token
// where the server accepts it (Authorization: MediaBrowser Token="…", X-Emby-Token,
// X-MediaBrowser-Token, ?api_key=) and resolves it to the user holding it.
using System.Text.RegularExpressions;
using MediaBrowser.Controller.Net;
using Microsoft.AspNetCore.Http;

namespace JellyfinHost;

public sealed partial class AuthorizationContext : IAuthorizationContext
{
    private readonly UserManager _users;

    public AuthorizationContext(UserManager users) => _users = users;

    public Task<AuthorizationInfo> GetAuthorizationInfo(HttpContext requestContext) => GetAuthorizationInfo(requestContext.Request);

    public Task<AuthorizationInfo> GetAuthorizationInfo(HttpRequest request)
    {
        var values = Pairs().Matches(request.Headers.Authorization.ToString()).ToDictionary(m => m.Groups[1].Value, m => Uri.UnescapeDataString(m.Groups[2].Value), StringComparer.OrdinalIgnoreCase);
        var token = new[] { values.GetValueOrDefault("Token"), request.Headers["X-Emby-Token"].ToString(), request.Headers["X-MediaBrowser-Token"].ToString(), request.Query["api_key"].ToString() }
            .FirstOrDefault(t => !string.IsNullOrEmpty(t));
        var user = token is null ? null : _users.GetUserByToken(token);
        return Task.FromResult(new AuthorizationInfo
        {
            Token = token,
            User = user,
            IsAuthenticated = user is not null,
            DeviceId = values.GetValueOrDefault("DeviceId")
        });
    }

    [GeneratedRegex("(\\w+)=\"([^\"]*)\"")]
    private static partial Regex Pairs();
}
