// Stands in for the server's authentication handler (its default "CustomAuthentication" scheme), so
// the controllers' Forbid() answers 403 as on the server. It signs nobody in: the plug-ins and the
// host's routes find the user through IAuthorizationContext.
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace JellyfinHost;

public sealed class AuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string Scheme = "CustomAuthentication";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync() => Task.FromResult(AuthenticateResult.NoResult());
}
