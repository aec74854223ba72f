/*
 * Checks the native Watch Orders library that the plug-in mirrors into the host. Sets, orders and
 * entries appear as nested folders under the user view named Watch Orders, in their configured
 * order, with images, per-user visibility, optional missing episodes and progress counts. Synced
 * folders appear asynchronously, so lookups go through Until, which polls a read up to 100 more
 * times at 100 ms and fails the test if the state is never reached. Child and Browse walk the tree
 * through the host's Items route. NativeUninstallTests gets a host fixture of its own, since
 * deleting the plug-in removes its script block from index.html and the whole native library.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Jellyfin.Plugins.Tests.WatchOrders;

/// <summary>The native "Watch Orders" library (W8) and progress (W9), browsed through the host's items route.</summary>
[Collection("host")]
public sealed class NativeTests(HostFixture host)
{
    /// <summary>
    /// Series item id, used as the show entry whose season and episode folders are browsed below.
    /// </summary>
    private const string Got = "20000000000000000000000000001399";

    [Fact]
    public async Task MirrorsSetsOrdersAndEntriesInTheirOrder()
    {
        using var admin = host.Client("admin-token");
        var name = "W8 " + Guid.NewGuid();
        var set = await Create(admin, "WatchOrders/Sets", new { Name = name, Visibility = "global" });
        var order = await Create(admin, $"WatchOrders/Sets/{set}/Orders", new { Name = "Order" });
        await AddEntry(admin, order, "movie", "10000000000000000000000000000603");
        await AddEntry(admin, order, "movie", "10000000000000000000000000000550");
        // Selection 2 picks season 2 of the show, which the browse below expects to be the single
        // season folder.
        await AddEntry(admin, order, "show", Got, "2");

        var root = await RootId(admin);
        var setFolder = await Child(admin, root, name);
        var orderFolder = await Child(admin, setFolder, "Order");
        // Waits until all three entries are synced, then compares their names in entry order.
        var children = await Until(() => Browse(admin, orderFolder), items => items.Length == 3);
        Assert.Equal(["The Matrix", "Fight Club", "Game of Thrones"], children.Select(item => item.Name));
        var seasons = await Browse(admin, children[2].Id);
        Assert.Equal("Season 2", Assert.Single(seasons).Name);
        Assert.Equal(["Episode 2.1", "Episode 2.2", "Episode 2.3"], (await Browse(admin, seasons[0].Id)).Select(item => item.Name));
        // ChildOrder must list the order folder's children in the same order the Items route
        // returned them.
        Assert.Equal(children.Select(item => item.Id), await Ids(admin, "WatchOrders/Native/ChildOrder?parentId=" + orderFolder));
        var folderIds = await Ids(admin, "WatchOrders/Native/FolderIds");
        // Every folder seen while browsing must be among FolderIds, and OrderedContainerIds must
        // equal FolderIds exactly.
        Assert.Superset(new HashSet<string> { root, setFolder, orderFolder, children[2].Id, seasons[0].Id }, folderIds.ToHashSet());
        Assert.Equal(folderIds, await Ids(admin, "WatchOrders/Native/OrderedContainerIds"));

        // The order folder has a primary image while it exists; once the set is deleted, polling
        // waits for the set folder's image to give 404, then the order folder's must too.
        Assert.Equal(HttpStatusCode.OK, await ImageStatus(admin, orderFolder));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("WatchOrders/Sets/" + set)).StatusCode);
        await Until(() => ImageStatus(admin, setFolder), status => status == HttpStatusCode.NotFound);
        Assert.Equal(HttpStatusCode.NotFound, await ImageStatus(admin, orderFolder));
    }

    [Fact]
    public async Task FoldersShowTheImageOfTheItemTheyNameOrHoldElseTheIcon()
    {
        using var admin = host.Client("admin-token");
        const string fightClub = "10000000000000000000000000000550";
        string named = "Artwork " + Guid.NewGuid(), plain = "Plain " + Guid.NewGuid();
        var set = await Create(admin, "WatchOrders/Sets", new { Name = named, Visibility = "global", ArtworkSource = fightClub });
        await AddEntry(admin, await Create(admin, $"WatchOrders/Sets/{set}/Orders", new { Name = "Order" }), "movie", fightClub);
        await Create(admin, "WatchOrders/Sets", new { Name = plain, Visibility = "global" });

        // The expected bytes: the movie's image file from the host data directory, and the
        // plug-in's embedded icon, read whole into an array sized by the resource length.
        var movie = File.ReadAllBytes(Path.Combine(host.DataDir, "images", "fight-club.png"));
        using var resource = typeof(Jellyfin.Plugin.WatchOrders.Plugin).Assembly.GetManifestResourceStream("Jellyfin.Plugin.WatchOrders.watch-orders.png")!;
        var icon = new byte[resource.Length];
        resource.ReadExactly(icon);
        var root = await RootId(admin);
        var setFolder = await Child(admin, root, named);
        // The set names Fight Club as its artwork source, so its folder shows the movie's image;
        // the Fight Club entry folder shows it too, and the set without artwork shows the icon.
        await Until(() => Image(admin, setFolder), image => image.SequenceEqual(movie));
        await Until(async () => await Image(admin, await Child(admin, await Child(admin, setFolder, "Order"), "Fight Club")), image => image.SequenceEqual(movie));
        await Until(async () => await Image(admin, await Child(admin, root, plain)), image => image.SequenceEqual(icon));
    }

    [Fact]
    public async Task OthersPersonalSetsAndHiddenSetsStayOut()
    {
        using var admin = host.Client("admin-token");
        using var alice = host.Client("alice-token");
        using var bob = host.Client("bob-token");
        string shared = "Shared " + Guid.NewGuid(), personal = "Bob's " + Guid.NewGuid();
        var sharedSet = await Create(admin, "WatchOrders/Sets", new { Name = shared, Visibility = "global" });
        await Create(bob, "WatchOrders/Sets", new { Name = personal, Visibility = "personal" });
        // Alice hides the shared global set for herself only.
        Assert.Equal(HttpStatusCode.NoContent, (await alice.PostAsync($"WatchOrders/Sets/{sharedSet}/Hidden?hidden=true", null)).StatusCode);

        // The folder ids are found through Bob, who sees both sets; Alice must find neither when
        // browsing the root, in FolderIds or in the root's ChildOrder.
        var root = await RootId(bob);
        string[] folders = [await Child(bob, root, shared), await Child(bob, root, personal)];
        Assert.Empty(folders.Intersect((await Browse(alice, root)).Select(item => item.Id)));
        Assert.Empty(folders.Intersect(await Ids(alice, "WatchOrders/Native/FolderIds")));
        Assert.Empty(folders.Intersect(await Ids(alice, "WatchOrders/Native/ChildOrder?parentId=" + root)));
    }

    [Fact]
    public async Task OrdersFollowTheirConfiguredPosition()
    {
        using var bob = host.Client("bob-token");
        var name = "Positions " + Guid.NewGuid();
        var set = await Create(bob, "WatchOrders/Sets", new { Name = name, Visibility = "personal" });
        var z = await Create(bob, $"WatchOrders/Sets/{set}/Orders", new { Name = "Z" });
        var a = await Create(bob, $"WatchOrders/Sets/{set}/Orders", new { Name = "A" });
        var setFolder = await Child(bob, await RootId(bob), name);
        // Orders first appear in creation order, Z then A, not alphabetically; after the reorder,
        // polling waits for A then Z.
        Assert.Equal(["Z", "A"], (await Until(() => Browse(bob, setFolder), items => items.Length == 2)).Select(item => item.Name));

        (await bob.PostAsJsonAsync($"WatchOrders/Sets/{set}/Orders/Reorder", new { Ids = new[] { a, z } })).EnsureSuccessStatusCode();
        await Until(() => Browse(bob, setFolder), items => items.Select(item => item.Name).SequenceEqual(["A", "Z"]));
    }

    [Fact]
    public async Task MissingEpisodesShowOnlyWhenTheUserAsksForThem()
    {
        using var bob = host.Client("bob-token");
        var name = "Missing " + Guid.NewGuid();
        var set = await Create(bob, "WatchOrders/Sets", new { Name = name, Visibility = "personal" });
        var order = await Create(bob, $"WatchOrders/Sets/{set}/Orders", new { Name = "Order" });
        // A season entry with selection 2-4 in season 1, and with the tmdb id 1399 that AddEntry
        // always sends.
        await AddEntry(bob, order, "season", null, "2-4", 1);
        // Walks root, set folder and order folder, then the entry folder that AddEntry names
        // Season.
        var entryFolder = await Child(bob, await Child(bob, await Child(bob, await RootId(bob), name), "Order"), "Season");

        await SetShowMissing(bob, false);
        // Episode 4 of the range is not in the library and shows up, under a generated name, only
        // while ShowMissingItems is on.
        Assert.Equal(["Episode 1.2", "Episode 1.3"], (await Browse(bob, entryFolder)).Select(item => item.Name));
        await SetShowMissing(bob, true);
        Assert.Equal(["Episode 1.2", "Episode 1.3", "Game of Thrones S01E04 (not in library)"], (await Browse(bob, entryFolder)).Select(item => item.Name));
        // Switched back off so that Bob's preference ends up off.
        await SetShowMissing(bob, false);
    }

    [Fact]
    public async Task PlayedAndStoppedEpisodesCountUntilResetAndClear()
    {
        using var bob = host.Client("bob-token");
        var name = "Progress " + Guid.NewGuid();
        var set = await Create(bob, "WatchOrders/Sets", new { Name = name, Visibility = "personal" });
        var order = await Create(bob, $"WatchOrders/Sets/{set}/Orders", new { Name = "Order" });
        var outer = await AddEntry(bob, order, "folder", null);
        // The season entry sits in a folder inside another folder, so the order folder's single
        // top-level entry counts episodes two levels down; the selection here is 1- in season 2.
        await AddEntry(bob, order, "season", null, "1-", 2, await AddEntry(bob, order, "folder", null, parent: outer));
        var orderFolder = await Child(bob, await Child(bob, await RootId(bob), name), "Order");
        var body = new { ParentId = orderFolder };
        // Watched returns null until the sync has made the folders and the progress row exists.
        await Until(() => Watched(bob, orderFolder), count => count is not null);

        (await bob.PostAsJsonAsync("WatchOrders/Native/Progress/Reset", body)).EnsureSuccessStatusCode();
        // After a reset the count starts at zero; marking one episode played and stopping another
        // 36000000000 ticks in, which is 3600 seconds, each add one.
        Assert.Equal(0, await Watched(bob, orderFolder));
        (await bob.PostAsync("Users/a0000000000000000000000000000003/PlayedItems/40000000000000000000000001399021", null)).EnsureSuccessStatusCode();
        Assert.Equal(1, await Watched(bob, orderFolder));
        (await bob.PostAsJsonAsync("Sessions/Playing/Stopped", new { ItemId = "40000000000000000000000001399022", PositionTicks = 36000000000 })).EnsureSuccessStatusCode();
        Assert.Equal(2, await Watched(bob, orderFolder));
        (await bob.PostAsJsonAsync("WatchOrders/Native/Progress/Reset", body)).EnsureSuccessStatusCode();
        Assert.Equal(0, await Watched(bob, orderFolder));
        (await bob.PostAsJsonAsync("WatchOrders/Native/Progress/Clear", body)).EnsureSuccessStatusCode();
        // Clear removes the reset, so both earlier watches count again.
        Assert.Equal(2, await Watched(bob, orderFolder));
        // Clearing the outer folder also clears the resets of the season nested two folders deep.
        (await bob.PostAsJsonAsync("WatchOrders/Native/Progress/Reset", body)).EnsureSuccessStatusCode();
        (await bob.PostAsJsonAsync("WatchOrders/Native/Progress/Clear", new { ParentId = orderFolder, ItemId = await Child(bob, orderFolder, "Folder") })).EnsureSuccessStatusCode();
        Assert.Equal(2, await Watched(bob, orderFolder));
    }

    /// <summary>The watched count of the order's only entry, or null before the sync made its folders.</summary>
    private static async Task<int?> Watched(HttpClient client, string parentId)
    {
        var items = (await client.GetFromJsonAsync<JsonElement>("WatchOrders/Native/Progress?parentId=" + parentId)).GetProperty("items");
        return items.GetArrayLength() == 1 ? items[0].GetProperty("watchedCount").GetInt32() : null;
    }

    private static async Task SetShowMissing(HttpClient client, bool show)
        => (await client.PutAsJsonAsync("WatchOrders/Preferences", new { ShowMissingItems = show })).EnsureSuccessStatusCode();

    /// <summary>
    /// Every entry sends the same Seasons list, with tmdb id 1399 and the given season number; only
    /// season and folder entries get a display name.
    /// </summary>
    private static Task<string> AddEntry(HttpClient client, string order, string type, string? item, string selection = "", int season = 0, string? parent = null)
        => Create(client, $"WatchOrders/Orders/{order}/Entries", new
        {
            ParentEntryId = parent,
            Entry = new
            {
                Type = type,
                DisplayName = type switch { "season" => "Season", "folder" => "Folder", _ => "" },
                JellyfinItemId = item,
                Selection = selection,
                CollectionOrder = "",
                Seasons = new[] { new { TmdbId = "1399", SeasonNumber = season } }
            }
        });

    /// <summary>
    /// Posts the body, asserts 201 and returns the id from the response; NativeUninstallTests uses
    /// it too.
    /// </summary>
    internal static async Task<string> Create(HttpClient client, string route, object body)
    {
        using var response = await client.PostAsJsonAsync(route, body);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    internal static async Task<string> RootId(HttpClient client)
    {
        var views = await client.GetFromJsonAsync<JsonElement>("UserViews");
        // Single requires the user to have exactly one view named Watch Orders.
        return views.GetProperty("Items").EnumerateArray().Single(item => item.GetProperty("Name").GetString() == "Watch Orders").GetProperty("Id").GetString()!;
    }

    /// <summary>The id of the child with this name, once the sync has made it.</summary>
    internal static async Task<string> Child(HttpClient client, string parentId, string name)
        => (await Until(() => Browse(client, parentId), items => items.Any(item => item.Name == name))).First(item => item.Name == name).Id;

    private static async Task<(string Id, string Name)[]> Browse(HttpClient client, string parentId)
    {
        // A failed request gives an empty array instead of throwing, so Until keeps polling.
        using var response = await client.GetAsync("Items?ParentId=" + parentId);
        return response.IsSuccessStatusCode
            ? (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Items").EnumerateArray()
                .Select(item => (item.GetProperty("Id").GetString()!, item.GetProperty("Name").GetString()!)).ToArray()
            : [];
    }

    private static async Task<string[]> Ids(HttpClient client, string route) => (await client.GetFromJsonAsync<string[]>(route))!;

    private static async Task<byte[]> Image(HttpClient client, string itemId)
    {
        // A failed image request gives an empty array, which never equals the expected bytes, so
        // Until keeps polling.
        using var response = await client.GetAsync($"Items/{itemId}/Images/Primary");
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : [];
    }

    internal static async Task<HttpStatusCode> ImageStatus(HttpClient client, string itemId)
    {
        using var response = await client.GetAsync($"Items/{itemId}/Images/Primary");
        return response.StatusCode;
    }

    /// <summary>Polls until the sync shows the expected state, for ten seconds at most.</summary>
    internal static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        // One read before the loop and at most 100 more, 100 ms apart: about ten seconds in all.
        for (var tries = 0; !done(value) && tries < 100; tries++)
        {
            await Task.Delay(100);
            value = await read();
        }

        // Asserted after the last read, so a state that is never reached fails with this message
        // instead of returning a stale value.
        Assert.True(done(value), "The native library did not reach the expected state.");
        return value;
    }
}

/// <summary>Uninstalling (W11) on a host of its own, since it removes the plug-in's traces.</summary>
public sealed class NativeUninstallTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task UninstallRemovesTheScriptBlockAndTheNativeLibrary()
    {
        using var admin = host.Client("admin-token");
        var name = "Uninstall " + Guid.NewGuid();
        await NativeTests.Create(admin, "WatchOrders/Sets", new { Name = name, Visibility = "global" });
        var root = await NativeTests.RootId(admin);
        var setFolder = await NativeTests.Child(admin, root, name);
        // index.html in the host's web directory carries the plug-in's marked script block while
        // the plug-in is installed.
        var index = Path.Combine(host.DataDir, "web", "index.html");
        Assert.Contains("<!-- BEGIN Watch Orders Plugin -->", File.ReadAllText(index));

        // Deleting the plug-in by its id uninstalls it; afterwards the script block, the Watch
        // Orders view and the images of the root and set folders are all gone.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("Plugins/3b0322f4-3575-4de3-bd9a-957e308b5527")).StatusCode);
        Assert.DoesNotContain("<!-- BEGIN Watch Orders Plugin -->", File.ReadAllText(index));
        Assert.DoesNotContain("\"Watch Orders\"", await admin.GetStringAsync("UserViews"));
        Assert.Equal(HttpStatusCode.NotFound, await NativeTests.ImageStatus(admin, root));
        Assert.Equal(HttpStatusCode.NotFound, await NativeTests.ImageStatus(admin, setFolder));
    }
}
