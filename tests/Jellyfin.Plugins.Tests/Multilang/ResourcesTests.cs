/*
 * Checks over HTTP, through the shared host fixture, that Multilang's configuration pages, rules
 * and debug pages, scripts and stylesheet answer with status 200, the expected media type and a
 * marker string in the body. It also checks that the metadata-language list offers a French entry
 * tagged fr.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Jellyfin.Plugins.Tests.Multilang;

/// <summary>Multilang's pages and web scripts are served (M1, M2, M3, M8).</summary>
[Collection("host")]
public sealed class ResourcesTests(HostFixture host)
{
    [Fact]
    public async Task PagesAndScriptsAreServed()
    {
        // A plain user's token is used, so each resource is expected to be reachable without
        // administrator rights.
        using var client = host.Client("alice-token");
        (string Path, string Type, string Content)[] resources =
        [
            ("web/ConfigurationPage?name=Multilang", "text/html", "'AdminConfig'"),
            ("web/ConfigurationPage?name=MultilangUser", "text/html", "'UserRules/self'"),
            ("Multilang/UserRulesUi", "text/html", "'UserRules/self'"),
            ("Multilang/DebugUi/10000000000000000000000000000603", "text/html", "'DebugResolve/'"),
            ("Multilang/inject.js", "application/javascript", "Multilang/ItemsProxy"),
            ("Multilang/shared.js", "application/javascript", "jellyfin_credentials"),
            ("Multilang/shared.css", "text/css", ".mlStatus"),
        ];
        // MediaType holds only the media type without a charset parameter, so a header such as
        // text/html; charset=utf-8 still matches.
        foreach (var (path, type, content) in resources)
        {
            using var response = await client.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(type, response.Content.Headers.ContentType?.MediaType);
            Assert.Contains(content, await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task MetadataLanguagesOfferLanguageCodes()
    {
        using var admin = host.Client("admin-token");
        var languages = (await admin.GetFromJsonAsync<JsonArray>("Multilang/MetadataLanguages"))!;
        // Each element is an object with tag and label; a missing property casts to null, so such
        // entries simply fail the predicate.
        Assert.Contains(languages, language => (string?)language!["tag"] == "fr" && (string?)language["label"] == "French");
    }
}
