/*
 * Runs export, cleanup, import and uninstall in one ordered test through the host's HTTP API. It
 * uses a HostFixture of its own as a class fixture rather than the shared host collection. The
 * steps depend on each other: a backup is taken, cleanup erases the data, the backup is imported
 * twice (first without settings, then with them), and uninstall comes last, first keeping and then
 * removing the data. SaveConfig, which the other test classes reuse, reads AdminConfig, lets the
 * caller edit the JSON and posts it back.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Jellyfin.Plugins.Tests.Multilang;

/// <summary>M7 backup and M9 uninstall, on a host of their own: both destroy its state, uninstall last.</summary>
public sealed class BackupUninstallTests(HostFixture host) : IClassFixture<HostFixture>
{
    private const string Matrix = "10000000000000000000000000000603";

    [Fact]
    public async Task BackupRoundTripsThenUninstallRemovesScriptAndData()
    {
        // Export, import, cleanup and config go through the admin token; the alice token only
        // saves and reads its own rules.
        using var admin = host.Client("admin-token");
        using var alice = host.Client("alice-token");
        await SaveConfig(admin, config =>
        {
            config["TmdbApiKey"] = "tmdb-test-key";
            config["Languages"] = new JsonArray("de-DE", "en-US");
        });
        (await admin.PostAsync($"Multilang/RefreshItem/{Matrix}?includeChildren=false", null)).EnsureSuccessStatusCode();
        await UserRulesTests.SaveRules(alice, "backup", "Language:de-DE");

        Assert.Equal(HttpStatusCode.Unauthorized, (await alice.GetAsync("Multilang/ExportInfo")).StatusCode);
        var info = (await admin.GetFromJsonAsync<JsonNode>("Multilang/ExportInfo"))!;
        Assert.True((long)info["databaseBytes"]! > 0);
        // The test expects an export asking only for downloaded assets to be refused, while the
        // three other parts produce a zip.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("Multilang/Export?downloadedAssets=true")).StatusCode);
        var backup = await admin.GetByteArrayAsync("Multilang/Export?pluginSettings=true&userSettings=true&translationsDatabase=true");
        using (var zip = new ZipArchive(new MemoryStream(backup)))
        {
            // Entries are sorted before comparing, so their order in the archive does not matter;
            // the only rule file is alice's, named by her user id.
            Assert.Equal(["manifest.json", "plugin-config.json", "translations.sqlite", $"user-rules/{UserRulesTests.Alice}.json"], zip.Entries.Select(e => e.FullName).Order());
        }

        // CleanupAll needs its confirmation; then settings, rules and stored data are back to nothing.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("Multilang/CleanupAll", new { Confirm = false })).StatusCode);
        Assert.Equal("backup", await Label(alice));
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("Multilang/CleanupAll", new { Confirm = true })).StatusCode);
        Assert.Null(await Label(alice));
        Assert.DoesNotContain("de-DE", await Languages(admin));
        Assert.Null((await admin.GetFromJsonAsync<JsonNode>("Multilang/Debug/" + Matrix))!["facts"]);

        // Without the settings, the default languages drop German from the rules and the texts.
        var partial = await Import(admin, backup, "false");
        Assert.False((bool)partial["PluginSettingsImported"]!);
        Assert.Equal(1, (int)partial["FactsImported"]!);
        Assert.Equal("Jellyfin", await FirstTitleAction(alice));
        Assert.DoesNotContain("de-DE", await TextLanguages(admin));

        // With them, the settings come first, so rules and texts keep German.
        var full = await Import(admin, backup, "true");
        Assert.True((bool)full["PluginSettingsImported"]!);
        Assert.Equal(["de-DE", "en-US"], await Languages(admin));
        Assert.Equal("backup", await Label(alice));
        Assert.Equal("Language:de-DE", await FirstTitleAction(alice));
        Assert.Contains("de-DE", await TextLanguages(admin));

        // Uninstall removes the script block; the data only when the settings say so.
        var index = Path.Combine(host.DataDir, "web", "index.html");
        var data = Path.Combine(host.DataDir, "data", "multilang");
        var settings = Path.Combine(host.DataDir, "plugins", "configurations", "Jellyfin.Plugin.Multilang.xml");
        // The DELETE route for this plugin's id, called twice below and expected to answer 204
        // both times.
        const string Uninstall = "Plugins/9d7c61a5-7a1b-4d1e-9b79-4c8c6d2e8a2a";
        Assert.Contains("<!-- BEGIN Multilang Plugin -->", File.ReadAllText(index));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync(Uninstall)).StatusCode);
        Assert.DoesNotContain("<!-- BEGIN Multilang Plugin -->", File.ReadAllText(index));
        // Only this plugin's marked block is removed; another plugin's block in the same index
        // stays.
        Assert.Contains("<!-- BEGIN Watch Orders Plugin -->", File.ReadAllText(index));
        Assert.True(Directory.Exists(data) && File.Exists(settings));

        // With the flag saved, the second uninstall call deletes both the data folder and the
        // settings file.
        await SaveConfig(admin, config => config["CleanupDataOnUninstall"] = true);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync(Uninstall)).StatusCode);
        Assert.False(Directory.Exists(data) || File.Exists(settings));
    }

    /// <summary>
    /// Posts back the whole AdminConfig JSON, so fields the caller leaves alone are sent back
    /// unchanged.
    /// </summary>
    internal static async Task SaveConfig(HttpClient admin, Action<JsonNode> change)
    {
        var config = (await admin.GetFromJsonAsync<JsonNode>("Multilang/AdminConfig"))!;
        change(config);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("Multilang/AdminConfig", config)).StatusCode);
    }

    private static async Task<JsonNode> Import(HttpClient admin, byte[] backup, string pluginSettings)
    {
        // The backup goes as a file part named file, and pluginSettings as the text true or false.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(backup), "file", "backup.zip" }, { new StringContent(pluginSettings), "pluginSettings" } };
        using var response = await admin.PostAsync("Multilang/Import", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }

    /// <summary>
    /// Throws rather than returning null when the user has no fallback title actions.
    /// </summary>
    private static async Task<string> FirstTitleAction(HttpClient user)
        => (string)(await user.GetFromJsonAsync<JsonNode>("Multilang/UserRules/self"))!["FallbackFieldActions"]!["title"]![0]!;

    private static async Task<string[]> TextLanguages(HttpClient admin)
        => (await admin.GetFromJsonAsync<JsonNode>("Multilang/Debug/" + Matrix))!["original"]!.AsArray().Select(t => (string)t!["lang"]!).ToArray();

    private static async Task<string[]> Languages(HttpClient admin)
        => (await admin.GetFromJsonAsync<JsonNode>("Multilang/AdminConfig"))!["Languages"]!.AsArray().Select(l => (string)l!).ToArray();

    /// <summary>
    /// Returns null when the user has no categories, which is how the test detects that cleanup
    /// removed the rules.
    /// </summary>
    private static async Task<string?> Label(HttpClient user)
        => (string?)(await user.GetFromJsonAsync<JsonNode>("Multilang/UserRules/self"))!["Categories"]!.AsArray().FirstOrDefault()?["Label"];
}
