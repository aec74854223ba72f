/*
 * Drives the Watch Orders REST routes as an administrator and as two plain users. It checks status
 * codes and JSON bodies for sets, orders, entry trees, validation messages, preferences, item
 * search and the scheduled cleanup of progress resets. Every call goes through Send, which
 * prefixes WatchOrders/ unless the path starts with a slash, asserts the status and returns the
 * parsed body, or null for an empty one. Set and Entry build the request bodies. Many checks
 * intersect with or look for the test's own ids rather than comparing whole lists, since other
 * tests' sets live on the same host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static System.Net.HttpStatusCode;

namespace Jellyfin.Plugins.Tests.WatchOrders;

/// <summary>The Watch Orders API through the host, as an administrator and as plain users.</summary>
[Collection("host")]
public sealed class ApiTests(HostFixture host)
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;
    /// <summary>
    /// Tokens passed to host.Client; the Forbidden checks below show that Alice and Bob are not
    /// administrators.
    /// </summary>
    private const string Admin = "admin-token", Alice = "alice-token", Bob = "bob-token";
    /// <summary>
    /// Library item ids from the host's test data; the search test ties Matrix to tmdb id 603 and
    /// MatrixCollection to a BoxSet.
    /// </summary>
    private const string Matrix = "10000000000000000000000000000603", Reloaded = "10000000000000000000000000000604", FightClub = "10000000000000000000000000000550";
    private const string Thrones = "20000000000000000000000000001399", Episode12 = "40000000000000000000000001399012", MatrixCollection = "b0000000000000000000000000002344";

    [Fact]
    public async Task SetsAreCreatedEditedHiddenReorderedAndDeleted()
    {
        // Creating a set answers 201 with the new id in the body, both for the admin's global set
        // and for Alice's personal one.
        var global = Id(await Send(Admin, Post, "Sets", Set("Global", "global"), Created));
        var mine = Id(await Send(Alice, Post, "Sets", Set("Mine", "personal"), Created));
        await Send(Admin, Put, "Sets/" + global, Set("Global 2", "global"), NoContent);
        await Send(Alice, Put, "Sets/" + mine, Set("Mine 2", "personal"), NoContent);
        Assert.Equal("Mine 2", (await Send(Alice, Get, "Sets/" + mine))!.Value.GetProperty("name").GetString());
        Assert.Contains(global, Ids(await Send(Alice, Get, "Sets")));

        // Hiding is per user: Alice's default listing drops the global set, includeHidden=true
        // shows it flagged isHiddenForUser, and Bob still sees it.
        await Send(Alice, Post, $"Sets/{global}/Hidden?hidden=true", null, NoContent);
        // Intersecting with this test's two ids ignores sets made by other tests.
        Assert.Equal([mine], Ids(await Send(Alice, Get, "Sets")).Intersect([global, mine]));
        Assert.True((await Send(Alice, Get, "Sets?includeHidden=true"))!.Value.EnumerateArray()
            .Single(set => set.GetProperty("id").GetString() == global).GetProperty("isHiddenForUser").GetBoolean());
        Assert.Contains(global, Ids(await Send(Bob, Get, "Sets")));

        var extra = Id(await Send(Admin, Post, "Sets", Set("Extra", "personal"), Created));
        // Reorder takes every id the admin sees, reversed, and the listing must then come back in
        // exactly that order.
        var reversed = Ids(await Send(Admin, Get, "Sets")).Reverse().ToArray();
        await Send(Admin, Post, "Sets/Reorder", new { ids = reversed }, NoContent);
        Assert.Equal(reversed, Ids(await Send(Admin, Get, "Sets")));

        await Send(Alice, Delete, "Sets/" + mine, null, NoContent);
        await Send(Admin, Delete, "Sets/" + global, null, NoContent);
        await Send(Admin, Delete, "Sets/" + extra, null, NoContent);
        // After deletion, reading a set is 404, both for its owner and for another user.
        await Send(Alice, Get, "Sets/" + mine, null, NotFound);
        await Send(Bob, Get, "Sets/" + global, null, NotFound);
    }

    [Fact]
    public async Task GlobalSetsNeedAnAdministratorAndPersonalSetsBelongToTheirOwner()
    {
        // A plain user gets 403 when creating a global set, and also when editing, deleting,
        // adding orders to or reordering one.
        await Send(Alice, Post, "Sets", Set("Global", "global"), Forbidden);
        var global = Id(await Send(Admin, Post, "Sets", Set("Global", "global"), Created));
        await Send(Alice, Put, "Sets/" + global, Set("Taken", "global"), Forbidden);
        await Send(Alice, Delete, "Sets/" + global, null, Forbidden);
        await Send(Alice, Post, $"Sets/{global}/Orders", new { name = "Order" }, Forbidden);
        // Reordering sets needs an administrator even when the user sends back their own listing.
        await Send(Alice, Post, "Sets/Reorder", new { ids = Ids(await Send(Alice, Get, "Sets")) }, Forbidden);

        var mine = Id(await Send(Alice, Post, "Sets", Set("Mine", "personal"), Created));
        var order = Id(await Send(Alice, Post, $"Sets/{mine}/Orders", new { name = "Order" }, Created));
        await Send(Alice, Put, "Sets/" + mine, Set("Mine", "global"), Forbidden);
        Assert.DoesNotContain(mine, Ids(await Send(Bob, Get, "Sets")));
        // A personal set is hidden even from the administrator: reading it gives 404 rather than
        // 403, and other users' edits, deletes and order or entry access also give 404.
        await Send(Admin, Get, "Sets/" + mine, null, NotFound);
        await Send(Bob, Put, "Sets/" + mine, Set("Taken", "personal"), NotFound);
        await Send(Bob, Delete, "Sets/" + mine, null, NotFound);
        await Send(Bob, Get, $"Orders/{order}/Entries", null, NotFound);
        await Send(Bob, Delete, "Orders/" + order, null, NotFound);
        // The owner can still list the set's orders; Send's default status is 200.
        await Send(Alice, Get, $"Sets/{mine}/Orders");
        await Send(Admin, Delete, "Sets/" + global, null, NoContent);
    }

    [Fact]
    public async Task OrdersAreCreatedEditedClonedReorderedAndDeleted()
    {
        var set = Id(await Send(Alice, Post, "Sets", Set("Orders", "personal"), Created));
        var first = Id(await Send(Alice, Post, $"Sets/{set}/Orders", new { name = "First" }, Created));
        var second = Id(await Send(Alice, Post, $"Sets/{set}/Orders", new { name = "Second" }, Created));
        await Send(Alice, Post, $"Orders/{first}/Entries", new { entry = Entry("movie", Matrix) }, Created);
        await Send(Alice, Put, "Orders/" + first, new { name = "One", description = "About" }, NoContent);
        // Clone copies the entries: the copy holds the single Matrix entry that was added to the
        // first order before the rename.
        var copy = Id(await Send(Alice, Post, $"Orders/{first}/Clone", new { name = "Copy" }, Created));
        Assert.Equal(Matrix, (await Send(Alice, Get, $"Orders/{copy}/Entries"))!.Value.EnumerateArray().Single().GetProperty("jellyfinItemId").GetString());

        // This reorder leaves out the second order and is refused with 400; the next one names all
        // three orders.
        await Send(Alice, Post, $"Sets/{set}/Orders/Reorder", new { ids = new[] { first, copy } }, BadRequest);
        await Send(Alice, Post, $"Sets/{set}/Orders/Reorder", new { ids = new[] { copy, second, first } }, NoContent);
        await Send(Alice, Delete, "Orders/" + second, null, NoContent);
        var orders = (await Send(Alice, Get, $"Sets/{set}/Orders"))!.Value.EnumerateArray();
        // After reordering to copy, second, first and deleting second, the listing is Copy, then
        // One, the renamed first order.
        Assert.Equal(["Copy", "One"], orders.Select(order => order.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task EntriesFormATreeThatSurvivesARestart()
    {
        var order = await NewOrder(Admin, "personal", "Entries");
        // Local helper that posts one entry, optionally under a parent entry id, and returns the
        // new entry's id.
        async Task<string> Add(object entry, string? parent = null) =>
            Id(await Send(Admin, Post, $"Orders/{order}/Entries", new { parentEntryId = parent, entry }, Created));
        var movie = await Add(Entry("movie", Matrix));
        var show = await Add(Entry("show", Thrones, selection: "1-3"));
        var episode = await Add(Entry("episode", Episode12));
        var collection = await Add(Entry("collection", MatrixCollection));
        var folder = await Add(Entry("folder", name: "Extras"));
        var child = await Add(Entry("movie", Reloaded), folder);

        await Send(Admin, Put, "Entries/" + folder, Entry("folder", name: "Bonus"), NoContent);
        // An empty parentEntryId addresses the top level, which becomes folder, collection,
        // episode, show, movie.
        await Send(Admin, Post, $"Orders/{order}/Entries/Reorder", new { parentEntryId = "", entryIds = new[] { folder, collection, episode, show, movie } }, NoContent);
        await Send(Admin, Delete, "Entries/" + collection, null, NoContent);
        var entries = (await Send(Admin, Get, $"Orders/{order}/Entries"))!.Value.EnumerateArray().ToDictionary(entry => entry.GetProperty("id").GetString()!);
        // The flat listing is depth-first: the folder is followed by its child before the next
        // top-level entry, and the deleted collection is gone.
        Assert.Equal([folder, child, episode, show, movie], entries.Keys);
        // Linked entries were posted with empty display names, so the names shown come from the
        // library items; the folder shows its edited name, Bonus.
        Assert.Equal(["Bonus", "The Matrix Reloaded", "Episode 1.2", "Game of Thrones", "The Matrix"], entries.Values.Select(entry => entry.GetProperty("displayName").GetString()));
        Assert.Equal(folder, entries[child].GetProperty("parentEntryId").GetString());
        Assert.Equal("1-3", entries[show].GetProperty("selection").GetString());
        // Fields left empty in the request come back filled from the linked item: tmdb id 603 for
        // Matrix, and season 1, episode 2 for Episode12.
        Assert.Equal("603", entries[movie].GetProperty("tmdbId").GetString());
        Assert.Equal((1, 2), (entries[episode].GetProperty("seasonNumber").GetInt32(), entries[episode].GetProperty("episodeNumber").GetInt32()));

        // Ids made by the client in N form let the replacement list point a season entry at a new
        // folder in the same request.
        var arc = Guid.NewGuid().ToString("N");
        var season = new { tmdbId = "1399", seasonNumber = 2, alias = "a" };
        // PUT replaces the whole tree: only the folder, season and movie remain afterwards, and
        // the movie is sent under its existing id.
        await Send(Admin, Put, $"Orders/{order}/Entries", new object[]
        {
            new { id = arc, entry = Entry("folder", name: "Arc") },
            new { id = Guid.NewGuid().ToString("N"), parentEntryId = arc, entry = Entry("season", selection: "a1-2", seasons: [season]) },
            new { id = movie, entry = Entry("movie", Matrix) }
        }, NoContent);
        // The raw text is kept for the byte-for-byte comparison after the restart.
        var replaced = (await Send(Admin, Get, $"Orders/{order}/Entries"))!.Value.GetRawText();
        Assert.Equal(["folder", "season", "movie"], JsonDocument.Parse(replaced).RootElement.EnumerateArray().Select(entry => entry.GetProperty("type").GetString()));
        Assert.Contains("\"selection\":\"a1-2\"", replaced);

        // After a host restart the listing must be identical, so the tree has to be read back from
        // storage.
        await host.RestartAsync();
        Assert.Equal(replaced, (await Send(Admin, Get, $"Orders/{order}/Entries"))!.Value.GetRawText());
    }

    [Fact]
    public async Task InvalidInputGetsTheControllersMessage()
    {
        var order = await NewOrder(Alice, "personal", "Invalid");
        // Each case posts as Alice, expects 400 and compares the body's error property with the
        // exact message.
        await Error(Post, "Sets", Set(" ", "personal"), "A name is required.");
        await Error(Post, $"Orders/{order}/Entries", new { entry = Entry("show", Thrones, selection: "1-x") }, "'1-x' is not a valid number or range.");
        // A movie entry that points at a series item is refused.
        await Error(Post, $"Orders/{order}/Entries", new { entry = Entry("movie", Thrones) }, "The selected library item does not match the entry type.");
        // x is not a valid entry id, so the replace route rejects the list.
        await Error(Put, $"Orders/{order}/Entries", new[] { new { id = "x", entry = Entry("folder", name: "F") } }, "Invalid entry identity.");
        // The parent id points at no entry in the same list.
        var orphan = new { id = Guid.NewGuid().ToString("N"), parentEntryId = Guid.NewGuid().ToString("N"), entry = Entry("folder", name: "F") };
        await Error(Put, $"Orders/{order}/Entries", new[] { orphan }, "An entry's parent is not among the entries.");

        async Task Error(HttpMethod method, string path, object body, string message) =>
            Assert.Equal(message, (await Send(Alice, method, path, body, BadRequest))!.Value.GetProperty("error").GetString());
    }

    [Fact]
    public async Task PreferencesKeepShowMissingItemsPerUser()
    {
        // isAdmin follows the caller: true here for the administrator, false below for Bob.
        Assert.True((await Send(Admin, Get, "Preferences"))!.Value.GetProperty("isAdmin").GetBoolean());
        // Setting the flag on and then off checks the round trip both ways and leaves it off at
        // the end.
        foreach (var show in new[] { true, false })
        {
            await Send(Bob, Put, "Preferences", new { showMissingItems = show }, NoContent);
            var preferences = (await Send(Bob, Get, "Preferences"))!.Value;
            // userId comes back as 32 hex digits without dashes.
            Assert.Equal((show, false, "a0000000000000000000000000000003"),
                (preferences.GetProperty("showMissingItems").GetBoolean(), preferences.GetProperty("isAdmin").GetBoolean(), preferences.GetProperty("userId").GetString()));
        }
    }

    [Fact]
    public async Task ItemsSearchFindsLibraryItemsByName()
    {
        // Keyed by id; comparing the sorted keys means exactly these three items match matrix.
        var found = (await Send(Alice, Get, "Items/Search?query=matrix"))!.Value.EnumerateArray().ToDictionary(item => item.GetProperty("id").GetString()!);
        Assert.Equal([Matrix, Reloaded, MatrixCollection], found.Keys.Order());
        Assert.Equal(("Movie", "603"), (found[Matrix].GetProperty("type").GetString(), found[Matrix].GetProperty("tmdbId").GetString()));
        Assert.Equal("BoxSet", found[MatrixCollection].GetProperty("type").GetString());
        // A one-letter query gets no results.
        Assert.Empty((await Send(Alice, Get, "Items/Search?query=m"))!.Value.EnumerateArray());
    }

    [Fact]
    public async Task CleanupProgressTaskDropsResetsCompletedSince()
    {
        // A unique name lets NativeFolder pick this order's synced folder out of all native
        // folders.
        var name = "Cleanup " + Guid.NewGuid().ToString("N");
        var order = await NewOrder(Bob, "personal", name);
        await Send(Bob, Post, $"Orders/{order}/Entries", new { entry = Entry("movie", FightClub) }, Created);
        var folder = await NativeFolder(Bob, name);
        // After a reset and then marking the order's only movie played, progress carries
        // lastResetUtc; running the cleanup task removes it.
        await Send(Bob, Post, "Native/Progress/Reset", new { parentId = folder });
        await Send(Bob, Post, "/Users/a0000000000000000000000000000003/PlayedItems/" + FightClub);
        Assert.True(await HasLastReset());
        // The task is started by its key and expected to answer 204; HasLastReset is read right
        // afterwards, without polling.
        await Send(Admin, Post, "/ScheduledTasks/Running/WatchOrdersCleanupProgress", null, NoContent);
        Assert.False(await HasLastReset());

        async Task<bool> HasLastReset() =>
            (await Send(Bob, Get, "Native/Progress?parentId=" + folder))!.Value.TryGetProperty("lastResetUtc", out _);
    }

    /// <summary>
    /// Request body for a set, with an empty description and artwork source.
    /// </summary>
    private static object Set(string name, string visibility) => new { name, description = "", artworkSource = "", visibility };

    /// <summary>
    /// Entry body holding every field the entry routes take. The ids left empty here are filled by
    /// the server where an item is linked, as the tmdbId check above shows, and collectionOrder is
    /// always release-date.
    /// </summary>
    private static object Entry(string type, string? item = null, string name = "", string selection = "", object[]? seasons = null) => new
    {
        type, displayName = name, jellyfinItemId = item, tmdbId = "", imdbId = "", seriesTmdbId = "", seriesImdbId = "",
        seasonNumber = (int?)null, episodeNumber = (int?)null, selection, collectionOrder = "release-date", seasons
    };

    /// <summary>
    /// Creates a set named after the order plus " set", with the given visibility, then one order
    /// in it, and returns the order id.
    /// </summary>
    private async Task<string> NewOrder(string token, string visibility, string name)
    {
        var set = Id(await Send(token, Post, "Sets", Set(name + " set", visibility), Created));
        return Id(await Send(token, Post, $"Sets/{set}/Orders", new { name }, Created));
    }

    /// <summary>The id of the native folder the sync made for the order of that name.</summary>
    private async Task<string> NativeFolder(string token, string name)
    {
        using var client = host.Client(token);
        // Up to 50 passes 200 ms apart, about ten seconds; the delay sits in the loop's increment,
        // so it runs only after a pass that found nothing.
        for (var attempt = 0; attempt < 50; attempt++, await Task.Delay(200))
        {
            // Each folder id is looked up through the host's Items route; ids that fail are
            // skipped by the IsSuccessStatusCode check.
            foreach (var id in (await Send(token, Get, "Native/FolderIds"))!.Value.EnumerateArray().Select(id => id.GetString()))
            {
                using var response = await client.GetAsync("Items/" + id);
                if (response.IsSuccessStatusCode && (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Name").GetString() == name)
                {
                    return id!;
                }
            }
        }

        throw new TimeoutException("No native folder named " + name);
    }

    /// <summary>Sends JSON to a Watch Orders route (or a host route starting with /), checks the status and reads the JSON answer.</summary>
    private async Task<JsonElement?> Send(string token, HttpMethod method, string path, object? body = null, HttpStatusCode status = OK)
    {
        using var client = host.Client(token);
        // A leading slash marks a host route and is removed so the path stays relative to the
        // client's base address; any other path gets the WatchOrders/ prefix.
        using var request = new HttpRequestMessage(method, path.StartsWith('/') ? path[1..] : "WatchOrders/" + path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The failure message carries the method, path, status code and body, to show what the
        // server answered.
        Assert.True(response.StatusCode == status, $"{method} {path}: {(int)response.StatusCode} {text}");
        // An empty body gives null; Clone detaches the root element from the parsed document so it
        // can be used on its own.
        return text.Length == 0 ? null : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Reads the id property of a single created or fetched object.
    /// </summary>
    private static string Id(JsonElement? element) => element!.Value.GetProperty("id").GetString()!;

    /// <summary>
    /// Collects the id property of each element in a JSON array, keeping the array's order.
    /// </summary>
    private static string[] Ids(JsonElement? array) => array!.Value.EnumerateArray().Select(set => set.GetProperty("id").GetString()!).ToArray();
}
