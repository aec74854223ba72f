/*
 * Checks that the shared host started each plug-in: its hosted services appear in the captured
 * log, and its script block is in the web client's index.html. One of its routes must accept a
 * known token and refuse an unknown one, and its configuration page must come back as HTML. Both
 * facts differ only in the names they pass to AssertStarted.
 */
using System.Net;
using Xunit;

namespace Jellyfin.Plugins.Tests.Host;

/// <summary>The host starts each plug-in, which then answers its users and serves its page.</summary>
[Collection("host")]
public sealed class StartTests(HostFixture host)
{
    [Fact]
    public Task WatchOrdersStarts() => AssertStarted(
        ["Jellyfin.Plugin.WatchOrders.Native.NativeWatchOrderInitializer", "Jellyfin.Plugin.WatchOrders.Services.WatchOrderPlaybackObserver"],
        "Watch Orders Plugin", "WatchOrders/Sets", "WatchOrdersAdmin");

    [Fact]
    public Task MultilangStarts() => AssertStarted(
        ["Jellyfin.Plugin.Multilang.Services.ItemsProxyInvalidationService"],
        "Multilang Plugin", "Multilang/UserRules/self", "Multilang");

    private async Task AssertStarted(string[] hostedServices, string scriptBlock, string route, string page)
    {
        foreach (var service in hostedServices)
        {
            Assert.Contains("Started hosted service " + service, host.Log);
        }

        // index.html is read from <data>/web, the folder the host gives as WebPath.
        Assert.Contains("<!-- BEGIN " + scriptBlock + " -->", File.ReadAllText(Path.Combine(host.DataDir, "web", "index.html")));

        using var user = host.Client("alice-token");
        using var stranger = host.Client("not-a-token");
        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync(route)).StatusCode);
        // The 401 for an unknown token shows that the route checks authorization, not merely that
        // it exists.
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync(route)).StatusCode);

        using var pageResponse = await host.Client().GetAsync("web/ConfigurationPage?name=" + page);
        Assert.Equal(HttpStatusCode.OK, pageResponse.StatusCode);
        Assert.Equal("text/html", pageResponse.Content.Headers.ContentType?.MediaType);
    }
}
