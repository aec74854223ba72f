// Stands in for the server's authentication handler (its default "CustomAuthentication" scheme):
// signs the request in as the token's user with the server's claims, so the controllers'
// Forbid() and Unauthorized() answer 403 and 401 as on the server.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Controller.Net;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace JellyfinHost;

public sealed class AuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IAuthorizationContext authorization)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string Scheme = "CustomAuthentication";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var info = await authorization.GetAuthorizationInfo(Request);
        if (info.User is not { } user)
        {
            return AuthenticateResult.NoResult();
        }

        var claims = new Claim[]
        {
            new(ClaimTypes.Name, user.Username),
            new(ClaimTypes.Role, user.HasPermission(PermissionKind.IsAdministrator) ? "Administrator" : "User"),
            new("Jellyfin-UserId", user.Id.ToString("N")),
            new("Jellyfin-Token", info.Token!)
        };
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme)), Scheme));
    }
}
