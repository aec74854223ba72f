// Stands in for the network route to TMDB and fanart.tv: sends the plug-ins' requests for their
// hosts to ProviderReplacement at the host's providers address; other requests pass unchanged.
namespace JellyfinHost.Providers;

public sealed class ProviderRedirectHandler : DelegatingHandler
{
    private static readonly Dictionary<string, string> Prefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["api.themoviedb.org"] = "stub/tmdb",
        ["image.tmdb.org"] = "stub/tmdbimg",
        ["webservice.fanart.tv"] = "stub/fanart",
        ["assets.fanart.tv"] = "stub/fanartimg",
    };

    private readonly Uri _baseUri;

    public ProviderRedirectHandler(Uri baseUri)
    {
        _baseUri = baseUri;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var original = request.RequestUri;
        if (original is null || !Prefixes.TryGetValue(original.Host, out var prefix))
        {
            return await base.SendAsync(request, cancellationToken);
        }

        // The caller keeps seeing (and logging) the provider's own address.
        request.RequestUri = new Uri(_baseUri, prefix + original.PathAndQuery);
        try
        {
            return await base.SendAsync(request, cancellationToken);
        }
        finally
        {
            request.RequestUri = original;
        }
    }
}
