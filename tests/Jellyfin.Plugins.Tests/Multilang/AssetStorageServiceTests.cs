/*
 * Unit-tests AssetStorageService with no real network and no server paths. The constructor points
 * IApplicationPaths at a temp root through a DispatchProxy that answers only DataPath. It also
 * gives the service an IHttpClientFactory whose handler records each request URI and replies with
 * whatever _answer builds. Each test sets _answer, calls StoreAsync, and checks the returned URL,
 * the recorded requests and the files under the root.
 */
using System.Net;
using System.Reflection;
using Jellyfin.Plugin.Multilang.Data;
using Jellyfin.Plugin.Multilang.Services.Assets;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Jellyfin.Plugins.Tests.Multilang;

public sealed class AssetStorageServiceTests : IDisposable
{
    private const string ItemId = "0123456789abcdef0123456789abcdef";
    private readonly string _root = Directory.CreateTempSubdirectory("multilang-assets-").FullName;
    private readonly List<Uri> _requests = new();
    /// <summary>
    /// Defaults to 404, so a test that sets no answer sees a refused download.
    /// </summary>
    private Func<HttpResponseMessage> _answer = () => new HttpResponseMessage(HttpStatusCode.NotFound);
    private readonly AssetStorageService _service;

    public AssetStorageServiceTests()
    {
        // DispatchProxy needs a non-sealed proxy class, which is why DataPathOnly is the only
        // nested type that is not sealed.
        var paths = DispatchProxy.Create<IApplicationPaths, DataPathOnly>();
        ((DataPathOnly)(object)paths).Root = _root;
        _service = new AssetStorageService(new TranslationStore(paths), new Factory(this), NullLogger<AssetStorageService>.Instance);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The body is size zero bytes of the given media type, so each case controls exactly the
    /// status, type and length the service sees.
    /// </summary>
    private static HttpResponseMessage Answer(HttpStatusCode status, string mediaType, int size)
    {
        var content = new ByteArrayContent(new byte[size]);
        content.Headers.ContentType = new(mediaType);
        return new HttpResponseMessage(status) { Content = content };
    }

    /// <summary>
    /// Plain http is refused without any request; a 404, a non-image type and a body one byte over
    /// 8 MiB are each requested once. In every case the source URL comes back and no item folder
    /// exists.
    /// </summary>
    [Theory]
    [InlineData("http://img.example/a.jpg", HttpStatusCode.OK, "image/jpeg", 10, false)]
    [InlineData("https://img.example/a.jpg", HttpStatusCode.NotFound, "image/jpeg", 10, true)]
    [InlineData("https://img.example/a.jpg", HttpStatusCode.OK, "text/html", 10, true)]
    [InlineData("https://img.example/a.jpg", HttpStatusCode.OK, "image/jpeg", 8 * 1024 * 1024 + 1, true)]
    public async Task Refused_downloads_keep_the_source_url_and_store_nothing(string url, HttpStatusCode status, string mediaType, int size, bool requested)
    {
        _answer = () => Answer(status, mediaType, size);
        Assert.Equal(url, await _service.StoreAsync(ItemId, url, true, CancellationToken.None));
        Assert.Equal(requested, _requests.Count == 1);
        Assert.False(Directory.Exists(Path.Combine(_root, "multilang", "assets", ItemId)));
    }

    [Fact]
    public async Task Stores_an_image_once_and_resolves_only_paths_inside_the_asset_folder()
    {
        _answer = () => Answer(HttpStatusCode.OK, "image/png", 100);
        var stored = await _service.StoreAsync(ItemId, "https://img.example/p/logo.png?x=1", true, CancellationToken.None);
        // The stored path names the item and a 64-hex-digit file with the source's .png extension,
        // without the ?x=1 query.
        Assert.Matches($"^/Multilang/Assets/{ItemId}/[0-9a-f]{{64}}\\.png$", stored);
        // Storing the same URL again returns the same path, and the single recorded request shows
        // that no second download happened.
        Assert.Equal(stored, await _service.StoreAsync(ItemId, "https://img.example/p/logo.png?x=1", true, CancellationToken.None));
        Assert.Single(_requests);

        // TryResolveLocalAsset takes the part after the route prefix, that is the item id and the
        // file name.
        Assert.True(_service.TryResolveLocalAsset(stored["/Multilang/Assets/".Length..], out var file, out var mime));
        Assert.Equal(100, new FileInfo(file).Length);
        Assert.Equal("image/png", mime);
        // Parent traversal, an absolute path and a well-formed but absent file must all fail to
        // resolve.
        foreach (var path in new[] { "../translations.sqlite", "/etc/passwd", $"{ItemId}/missing.png" })
        {
            Assert.False(_service.TryResolveLocalAsset(path, out _, out _));
        }
    }

    public class DataPathOnly : DispatchProxy
    {
        public string Root = "";

        /// <summary>
        /// Any member other than the DataPath getter throws, so the test fails if the service
        /// reaches for any other path.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name == "get_DataPath" ? Root : throw new NotImplementedException(targetMethod?.Name);
    }

    private sealed class Factory(AssetStorageServiceTests test) : IHttpClientFactory
    {
        /// <summary>
        /// Every client shares the test's handler, whatever name is asked for.
        /// </summary>
        public HttpClient CreateClient(string name) => new(new Handler(test));

    }

    private sealed class Handler(AssetStorageServiceTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            test._requests.Add(request.RequestUri!);
            return Task.FromResult(test._answer());
        }
    }
}
