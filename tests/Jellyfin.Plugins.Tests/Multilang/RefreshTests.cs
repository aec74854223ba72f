/*
 * Exercises refresh and local artwork on the shared host. ConfigureAsync saves the TMDB and
 * fanart.tv keys, English and German, and local asset storage, then returns the admin client for
 * the caller to dispose. One test checks each provider's key test, one runs the missing and then
 * the full refresh task and reads back stored texts and scan diagnostics, and one refreshes a
 * single movie and compares the served asset files with the provider images.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Jellyfin.Plugins.Tests.Multilang;

/// <summary>Refresh (M4) and local artwork (M6) against the TMDB and fanart.tv replacement.</summary>
[Collection("host")]
public sealed class RefreshTests(HostFixture host)
{
    private const string Matrix = "10000000000000000000000000000603";

    [Fact]
    public async Task TestProviderAcceptsOnlyTheProvidersKey()
    {
        using var admin = host.Client("admin-token");
        // Each provider accepts its own test key and rejects any other; the ok flag is read from
        // the body whatever the status code.
        foreach (var (provider, key, ok) in new[] { ("tmdb", "tmdb-test-key", true), ("tmdb", "wrong", false), ("fanart", "fanart-test-key", true), ("fanart", "wrong", false) })
        {
            var answer = await admin.PostAsJsonAsync("Multilang/TestProvider", new { Provider = provider, ApiKey = key });
            Assert.Equal(ok, JsonNode.Parse(await answer.Content.ReadAsStringAsync())!["ok"]!.GetValue<bool>());
        }
    }

    [Fact]
    public async Task RefreshTaskFillsEveryKindInBothLanguages()
    {
        using var admin = await ConfigureAsync();
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync("ScheduledTasks/Running/MultilangRefreshMissing", null)).StatusCode);

        // movie, collection, series, season, episode: the German and English texts the replacement holds
        foreach (var (id, english, german) in new[]
        {
            (Matrix, "Welcome to the Real World.", "Willkommen in der Wirklichkeit."),
            ("b0000000000000000000000000002344", "The Matrix films.", "Matrix Filmreihe"),
            ("20000000000000000000000000001399", "Noble families fight for the throne.", "Das Lied von Eis und Feuer"),
            ("30000000000000000000000000013992", "Season 2 of the war.", "Staffel 2 des Krieges."),
            ("40000000000000000000000001399023", "Part 3 of season 2.", "Folge 2.3"),
        })
        {
            // The debug JSON is searched as a plain string, so each expected text only has to
            // appear somewhere in it.
            var stored = await admin.GetStringAsync("Multilang/Debug/" + id);
            Assert.Contains(english, stored);
            Assert.Contains(german, stored);
        }

        // The diagnostics describe the last scan: Missing after the missing task and Full after
        // the full one, both successful.
        var scan = JsonNode.Parse(await admin.GetStringAsync("Multilang/RefreshDiagnostics"))!["Scan"]!;
        Assert.True(scan["Success"]!.GetValue<bool>());
        Assert.Equal("Missing", scan["Mode"]!.GetValue<string>());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync("ScheduledTasks/Running/MultilangRefreshFull", null)).StatusCode);
        scan = JsonNode.Parse(await admin.GetStringAsync("Multilang/RefreshDiagnostics"))!["Scan"]!;
        Assert.True(scan["Success"]!.GetValue<bool>());
        Assert.Equal("Full", scan["Mode"]!.GetValue<string>());
    }

    [Fact]
    public async Task LocalStorageKeepsArtworkOfBothProvidersAndServesIt()
    {
        using var admin = await ConfigureAsync();
        using var user = host.Client("alice-token");
        (await admin.PostAsync($"Multilang/RefreshItem/{Matrix}?includeChildren=false", null)).EnsureSuccessStatusCode();

        // The files the refresh wrote to this item's asset folder in the copied data.
        var stored = Directory.GetFiles(Path.Combine(host.DataDir, "data", "multilang", "assets", Matrix));
        var served = await Task.WhenAll(stored.Select(file => user.GetByteArrayAsync($"Multilang/Assets/{Matrix}/{Path.GetFileName(file)}")));
        // Two posters, two logos and a thumb; comparing the sorted hex strings checks the same set
        // of contents whatever the files are named.
        var provided = new[] { "603-poster-en", "603-poster-de", "603-logo-en", "603-flogo-de", "603-fthumb-en" }
            .Select(name => File.ReadAllBytes(Path.Combine(host.DataDir, "providers", "images", name + ".png")));
        Assert.Equal(provided.Select(Convert.ToHexString).Order(), served.Select(Convert.ToHexString).Order());
    }

    private async Task<HttpClient> ConfigureAsync()
    {
        var admin = host.Client("admin-token");
        await BackupUninstallTests.SaveConfig(admin, config =>
        {
            config["TmdbApiKey"] = "tmdb-test-key";
            config["FanartApiKey"] = "fanart-test-key";
            config["Languages"] = new JsonArray("en-US", "de-DE");
            config["AssetStorageMode"] = "local";
        });
        return admin;
    }
}
