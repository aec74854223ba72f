using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Jellyfin.Plugins.Tests.Multilang;

/// <summary>M8: what Multilang holds for an item and how a user's rules resolve it.</summary>
[Collection("host")]
public sealed class DebugTests(HostFixture host)
{
    private const string Matrix = "10000000-0000-0000-0000-000000000603";

    [Fact]
    public async Task DebugShowsStoredDataAndTheUsersRules()
    {
        using var alice = host.Client("alice-token");
        var label = "debug-" + Guid.NewGuid();
        await UserRulesTests.SaveRules(alice, label);

        var debug = (await alice.GetFromJsonAsync<JsonNode>("Multilang/Debug/" + Matrix))!;
        Assert.Equal(Matrix.Replace("-", ""), (string)debug["itemId"]!);
        Assert.Equal(label, (string)debug["userRules"]!["Categories"]![0]!["Label"]!);
    }

    [Fact]
    public async Task DebugRefusesBadIdsHiddenItemsAndOtherUsersForNonAdmins()
    {
        using var alice = host.Client("alice-token");
        using var admin = host.Client("admin-token");
        Assert.Equal(HttpStatusCode.BadRequest, (await alice.GetAsync("Multilang/Debug/not-an-id")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await alice.GetAsync("Multilang/DebugResolve/" + Guid.NewGuid())).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await alice.GetAsync($"Multilang/Debug/{Matrix}/{UserRulesTests.Bob}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"Multilang/Debug/{Matrix}/bob")).StatusCode);
    }
}
