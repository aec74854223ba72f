/*
 * Checks the debug endpoints on the shared host. The first test refreshes one movie in English and
 * German and saves a uniquely labelled rule for alice. The stored view must then show the item's
 * facts, its German original text and her rules, and the resolve view must be identical whether
 * reached through DebugResolve, Debug/self, or the admin naming her id. The second test covers the
 * refusals for bad ids, unknown items, folders and other users.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Jellyfin.Plugins.Tests.Multilang;

/// <summary>M8: what Multilang holds for an item and how a user's rules resolve it.</summary>
[Collection("host")]
public sealed class DebugTests(HostFixture host)
{
    /// <summary>
    /// The dashed GUID form goes into the URLs; the endpoint reports the id without dashes, which
    /// the first assert compares against.
    /// </summary>
    private const string Matrix = "10000000-0000-0000-0000-000000000603";

    [Fact]
    public async Task DebugShowsStoredDataAndHowTheUsersRulesResolveIt()
    {
        using var admin = host.Client("admin-token");
        using var alice = host.Client("alice-token");
        await BackupUninstallTests.SaveConfig(admin, config =>
        {
            config["TmdbApiKey"] = "tmdb-test-key";
            config["Languages"] = new JsonArray("en-US", "de-DE");
        });
        (await admin.PostAsync($"Multilang/RefreshItem/{Matrix}?includeChildren=false", null)).EnsureSuccessStatusCode();
        // A fresh label per run, so rules other tests left on the shared host cannot satisfy the
        // label checks.
        var label = "debug-" + Guid.NewGuid();
        await UserRulesTests.SaveRules(alice, label, "Language:de-DE");

        var stored = (await alice.GetFromJsonAsync<JsonNode>("Multilang/Debug/" + Matrix))!;
        Assert.Equal(Matrix.Replace("-", ""), (string)stored["itemId"]!);
        Assert.Equal("603", (string)stored["facts"]!["TmdbId"]!);
        Assert.Contains("Matrix", stored["original"]!.AsArray().Where(t => (string)t!["lang"]! == "de-DE").Select(t => (string)t!["text"]!));
        Assert.Equal(label, (string)stored["userRules"]!["Categories"]![0]!["Label"]!);

        // The admin sees alice's resolution as she does; her category sends the title to the German fallback.
        var resolved = await alice.GetStringAsync($"Multilang/DebugResolve/{Matrix}?mlLocale=de-DE");
        Assert.Equal(resolved, await alice.GetStringAsync($"Multilang/Debug/{Matrix}/self?mlLocale=de-DE"));
        Assert.Equal(resolved, await admin.GetStringAsync($"Multilang/Debug/{Matrix}/{UserRulesTests.Alice}?mlLocale=de-DE"));
        var debug = JsonNode.Parse(resolved)!;
        Assert.Equal(label, (string)debug["appliedCategory"]!["Label"]!);
        // The test expects the title from Multilang's stored German text, while the overview stays
        // sourced from Jellyfin.
        Assert.Equal("Matrix", (string)debug["result"]!["title"]!["value"]!);
        Assert.Equal("Multilang", (string)debug["result"]!["title"]!["source"]!);
        Assert.Equal("Jellyfin", (string)debug["result"]!["overview"]!["source"]!);
        Assert.Equal(["Action", "Science-Fiction"], debug["genres"]!.AsArray().Select(g => (string)g!["value"]!));
    }

    [Fact]
    public async Task DebugRefusesBadIdsUnknownItemsAndOtherUsersForNonAdmins()
    {
        using var alice = host.Client("alice-token");
        using var admin = host.Client("admin-token");
        // A malformed id gives 400 and an unknown GUID 404; a non-admin naming another user gets
        // 401, and a user segment that is not an id gives 400 even for the admin.
        Assert.Equal(HttpStatusCode.BadRequest, (await alice.GetAsync("Multilang/Debug/not-an-id")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await alice.GetAsync("Multilang/DebugResolve/" + Guid.NewGuid())).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await alice.GetAsync($"Multilang/Debug/{Matrix}/{UserRulesTests.Bob}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"Multilang/Debug/{Matrix}/bob")).StatusCode);

        // A library folder has no facts of its own.
        var folder = await admin.GetAsync("Multilang/DebugResolve/f0000000000000000000000000000001");
        Assert.Equal(HttpStatusCode.NotFound, folder.StatusCode);
        Assert.Equal("FactsMissing", (string)(await folder.Content.ReadFromJsonAsync<JsonNode>())!["error"]!);
    }
}
