/*
 * Integration tests for Multilang/ItemsProxy on the shared host. PrepareAsync saves the admin
 * config, runs the refresh-missing task to fill the store, and saves the given rules for the
 * token's user. Proxy escapes a host URL into the proxy's query. The tests then compare proxied
 * answers with the host's own, read the admin-only cache and request listings, and check which
 * actions empty the cache.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Jellyfin.Plugins.Tests.Multilang;

/// <summary>The items proxy (M5): the host's items answers rewritten by each user's rules, its cache and pre-cache.</summary>
[Collection("host")]
public sealed class ItemsProxyTests(HostFixture host)
{
    /// <summary>
    /// Fixed user and library folder ids from the copied test data; FightClub is the item marked
    /// played to clear a user's cache.
    /// </summary>
    private const string Admin = "a0000000000000000000000000000001", Alice = "a0000000000000000000000000000002", Bob = "a0000000000000000000000000000003";
    private const string Movies = "f0000000000000000000000000000001", Shows = "f0000000000000000000000000000002", FightClub = "10000000000000000000000000000550";

    [Fact]
    public async Task ProxyAnswersInTheLanguagesOfTheUsersRules()
    {
        using var alice = await PrepareAsync("alice-token", new
        {
            Enabled = true,
            FallbackFieldActions = new { title = new[] { "Language:de-DE" }, overview = new[] { "Language:de-DE" } },
            Categories = new[]
            {
                new
                {
                    Label = "Science fiction",
                    Requirements = new[] { new { Fields = new[] { "Genre" }, Relation = "Is", Values = new[] { "878" } } },
                    FieldActionLists = new { title = new[] { "Language:en-US" }, logo = new[] { "Language:de-DE" } },
                },
            },
        });
        // The German fallback and the category's English title action decide these names; with
        // articles ignored, The Matrix sorts under M and ahead of Matrix Reloaded.
        var items = (await ProxyAsync(alice, $"/Users/{Alice}/Items?ParentId={Movies}&SortBy=SortName"))["Items"]!.AsArray();
        Assert.Equal(["Fight Club", "The Matrix", "Matrix Reloaded"], items.Select(i => (string)i!["Name"]!));
        Assert.Equal("Zion rüstet sich zum Krieg.", (string)items[2]!["Overview"]!);

        // The proxy rewrites the logo tag to ml: followed by an escaped asset URL, which must
        // serve the provider's German logo file byte for byte.
        var logo = Uri.UnescapeDataString(((string)items[1]!["ImageTags"]!["Logo"]!)["ml:".Length..]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(host.DataDir, "providers", "images", "603-flogo-de.png")), await alice.GetByteArrayAsync(logo));
        // Genre names are translated as well when mlLocale is appended to the proxied genres
        // request.
        Assert.Contains("\"Science-Fiction\"", await alice.GetStringAsync(Proxy($"/Users/{Alice}/Genres?IncludeItemTypes=Movie") + "&mlLocale=de-DE"));
    }

    [Fact]
    public async Task RulesOffPassTheHostAnswerThroughAndOtherUrlsGet400()
    {
        using var bob = await PrepareAsync("bob-token", new { Enabled = false });
        var path = $"/Users/{Bob}/Items?ParentId={Movies}&SortBy=SortName&StartIndex=1";
        // With rules disabled, the proxied body must equal the host's own answer; an empty url and
        // an absolute URL on another host are both rejected with 400.
        Assert.Equal(await bob.GetStringAsync(path), await bob.GetStringAsync(Proxy(path)));
        foreach (var url in new[] { "", "http://example.com" + path })
        {
            Assert.Equal(HttpStatusCode.BadRequest, (await bob.GetAsync(Proxy(url))).StatusCode);
        }
    }

    [Fact]
    public async Task SortNameFilterAndPagingFollowTheTranslatedTitles()
    {
        using var alice = await PrepareAsync("alice-token", Titles("de-DE"));
        // The name filter and paging apply to the translated titles: of the seven German titles
        // starting with f, StartIndex 1 and Limit 2 return the second and third.
        var page = await ProxyAsync(alice, $"/Users/{Alice}/Items?Recursive=true&IncludeItemTypes=Movie,Episode&SortBy=SortName&NameStartsWith=f&StartIndex=1&Limit=2");
        Assert.Equal(["Folge 1.1", "Folge 1.2"], page["Items"]!.AsArray().Select(i => (string)i!["Name"]!));
        Assert.Equal(7, (int)page["TotalRecordCount"]!);

        // The articles of the title's language are left out of name order and prefix only when set.
        (await alice.PostAsJsonAsync("Multilang/UserRules/self", Titles("en-US"))).EnsureSuccessStatusCode();
        using var admin = host.Client("admin-token");
        foreach (var (ignore, expected) in new[] { (false, 0), (true, 2) })
        {
            // The setting is saved before each query, so the counts 0 and 2 pair with ignoring
            // articles off and on.
            await BackupUninstallTests.SaveConfig(admin, config => config["IgnoreArticlesWhenSorting"] = ignore);
            Assert.Equal(expected, (await ProxyAsync(alice, $"/Users/{Alice}/Items?ParentId={Movies}&SortBy=SortName&NameStartsWith=m"))["Items"]!.AsArray().Count);
        }
    }

    [Fact]
    public async Task CacheStoresReplaysPrecachesAndIsClearedByUserDataLibraryAndClearCache()
    {
        using var admin = await PrepareAsync("admin-token", new { Enabled = true });
        using var alice = host.Client("alice-token");
        var url = Proxy($"/Users/{Admin}/Items?ParentId={Shows}");
        async Task<string[]> Cached() => (await admin.GetFromJsonAsync<JsonArray>("Multilang/CacheEntries"))!.Select(e => (string)e!["url"]!).ToArray();

        (await admin.GetAsync(url)).EnsureSuccessStatusCode();
        (await admin.GetAsync(url)).EnsureSuccessStatusCode();
        // The logged URL has userId right after ParentId, which is what this fragment matches; the
        // second identical request must be logged as a cache hit.
        var mine = $"ParentId={Shows}&userId";
        Assert.True((bool)(await admin.GetFromJsonAsync<JsonArray>("Multilang/ItemsProxyRequests"))!.First(r => ((string)r!["url"]!).Contains(mine))!["cacheHit"]!);

        // The first request pre-caches the user's movie and series libraries.
        string[] expected = [mine, "IncludeItemTypes=Movie", "IncludeItemTypes=Series"];
        // Only entries containing the admin's id count, so other users' entries cannot satisfy the
        // check.
        async Task<bool> AllCached() => (await Cached()).Where(u => u.Contains(Admin)).ToArray() is var cached && expected.All(e => cached.Any(u => u.Contains(e)));
        // Pre-caching runs in the background, so this polls up to 50 times at 100 ms intervals.
        for (var i = 0; i < 50 && !await AllCached(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(await AllCached());

        (await admin.PostAsync($"Users/{Admin}/PlayedItems/{FightClub}", null)).EnsureSuccessStatusCode();
        Assert.DoesNotContain(await Cached(), u => u.Contains(Admin));

        // All three calls start here and are awaited in the loop; each admin endpoint must refuse
        // the non-admin with 401.
        foreach (var denied in new[] { alice.GetAsync("Multilang/CacheEntries"), alice.GetAsync("Multilang/ItemsProxyRequests"), alice.PostAsync("Multilang/ClearCache", null) })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await denied).StatusCode);
        }

        // ClearCache and a library change (Watch Orders mirroring a new set) each clear every entry;
        // the request is repeated while other tests' library syncs clear the cache meanwhile.
        async Task Refill()
        {
            // Repeats the request up to 50 times until an entry stays cached.
            for (var i = 0; i < 50 && (await Cached()).Length == 0; i++)
            {
                (await admin.GetAsync(url)).EnsureSuccessStatusCode();
            }

            Assert.NotEmpty(await Cached());
        }

        await Refill();
        (await admin.PostAsync("Multilang/ClearCache", null)).EnsureSuccessStatusCode();
        Assert.Empty(await Cached());

        await Refill();
        // A unique name, so every run creates a new set and therefore a library change.
        var set = new { name = "Cache " + Guid.NewGuid(), description = "", artworkSource = "", visibility = "personal" };
        (await admin.PostAsJsonAsync("WatchOrders/Sets", set)).EnsureSuccessStatusCode();
        // The cache is cleared asynchronously after the set is created, so this polls for up to
        // about 5 seconds.
        for (var i = 0; i < 50 && (await Cached()).Length > 0; i++)
        {
            await Task.Delay(100);
        }

        Assert.Empty(await Cached());
    }

    /// <summary>
    /// The whole host path and query are escaped into the single url parameter.
    /// </summary>
    private static string Proxy(string url) => "Multilang/ItemsProxy?url=" + Uri.EscapeDataString(url);

    private static object Titles(string language) => new { Enabled = true, FallbackFieldActions = new { title = new[] { "Language:" + language } } };

    private static async Task<JsonNode> ProxyAsync(HttpClient client, string url) => JsonNode.Parse(await client.GetStringAsync(Proxy(url)))!;

    /// <summary>Sets the provider keys, German and English, local artwork and caching of every answer, fills the store, saves the user's rules.</summary>
    private async Task<HttpClient> PrepareAsync(string token, object rules)
    {
        using var admin = host.Client("admin-token");
        await BackupUninstallTests.SaveConfig(admin, config =>
        {
            config["TmdbApiKey"] = "tmdb-test-key";
            config["FanartApiKey"] = "fanart-test-key";
            config["Languages"] = new JsonArray("en-US", "de-DE");
            config["AssetStorageMode"] = "local";
            config["ItemsProxyCacheThresholdMs"] = 0;
            config["IgnoreArticlesWhenSorting"] = true;
        });
        (await admin.PostAsync("ScheduledTasks/Running/MultilangRefreshMissing", null)).EnsureSuccessStatusCode();
        var user = host.Client(token);
        (await user.PostAsJsonAsync("Multilang/UserRules/self", rules)).EnsureSuccessStatusCode();
        return user;
    }
}
