/*
 * Uses one admin client from the shared host fixture to fetch the admin configuration page, the
 * injected script and a folder's primary image, checking each by a marker in its response.
 */
using System.Net.Http.Json;
using Xunit;

namespace Jellyfin.Plugins.Tests.WatchOrders;

/// <summary>The admin page, the web script and the root folder's image are served from the plug-in's resources.</summary>
[Collection("host")]
public sealed class ResourcesTests(HostFixture host)
{
    [Fact]
    public async Task PageScriptAndImageAreServed()
    {
        using var client = host.Client("admin-token");
        Assert.Contains("id=\"WatchOrdersAdminPage\" data-role=\"page\"", await client.GetStringAsync("web/ConfigurationPage?name=WatchOrdersAdmin"));

        using var script = await client.GetAsync("WatchOrders/inject.js");
        Assert.Equal("application/javascript", script.Content.Headers.ContentType?.MediaType);
        Assert.Contains("Native/ChildOrder", await script.Content.ReadAsStringAsync());

        // The first id from FolderIds is taken as the root folder; an empty array would make this
        // indexing throw.
        var root = (await client.GetFromJsonAsync<string[]>("WatchOrders/Native/FolderIds"))![0];
        var image = await client.GetByteArrayAsync($"Items/{root}/Images/Primary");
        // Only the first four bytes of the PNG signature are compared, enough to tell an image
        // from a text error body.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image[..4]);
    }
}
