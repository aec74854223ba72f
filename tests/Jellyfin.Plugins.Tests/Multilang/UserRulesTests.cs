/*
 * Exercises Multilang's per-user rules endpoints through the host. A saved rules document comes
 * back normalized and stays apart per user. An export zip holds one user-rules/{id}.json entry per
 * user. Import takes the caller's own entry, or needs a picked source user when the caller is
 * absent from the file. SaveRules builds the posted document and Post wraps the multipart upload
 * used by the inspect and import routes; labels carry a fresh Guid to tell one save apart from
 * another.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Jellyfin.Plugins.Tests.Multilang;

/// <summary>M3: each user's rules, saved normalized, exported and imported through the host.</summary>
[Collection("host")]
public sealed class UserRulesTests(HostFixture host)
{
    /// <summary>
    /// User ids as 32 hex digits without dashes, the form used in the archive's entry names and in
    /// the ids the inspect route reports.
    /// </summary>
    public const string Alice = "a0000000000000000000000000000002";
    public const string Bob = "a0000000000000000000000000000003";

    // Rules stay off, so other tests' item lists are not rewritten; the label tells documents apart.
    // The category covers every item and takes its titles from the fallback list.
    public static async Task<JsonNode> SaveRules(HttpClient client, string label, params string[] title)
    {
        // Title actions are posted exactly as given, so callers can include invalid or oddly cased
        // tokens and check how the echoed document normalizes them.
        var document = new JsonObject
        {
            ["Enabled"] = false,
            ["FallbackFieldActions"] = new JsonObject { ["title"] = new JsonArray([.. title.Select(t => JsonValue.Create(t))]) },
            ["Categories"] = new JsonArray(new JsonObject { ["Label"] = label, ["FieldActionLists"] = new JsonObject { ["title"] = new JsonArray("Fallback") } })
        };
        using var response = await client.PostAsJsonAsync("Multilang/UserRules/self", document);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }

    [Fact]
    public async Task RulesAreSavedNormalizedPerUser()
    {
        using var alice = host.Client("alice-token");
        using var bob = host.Client("bob-token");
        // The allowed languages are read from the server, and the first one is the language
        // expected to survive normalization.
        var allowed = (await alice.GetFromJsonAsync<JsonNode>("Multilang/AllowedLanguages"))!["languages"]!.AsArray();
        var language = (string)allowed[0]!;
        Assert.DoesNotContain("xx-XX", allowed.Select(l => (string)l!));

        // The title list holds Clear, the unallowed xx-XX, an allowed tag in lower case and an
        // unknown token; only the allowed tag in its canonical casing should remain, followed by
        // Jellyfin.
        var saved = await SaveRules(alice, "alice-" + Guid.NewGuid(), "Clear", "language:xx-XX", "language:" + language.ToLowerInvariant(), "Bogus");

        Assert.Equal(["Language:" + language, "Jellyfin"], saved["FallbackFieldActions"]!["title"]!.AsArray().Select(t => (string)t!));
        Assert.Equal(["Jellyfin"], saved["FallbackFieldActions"]!["backdrop"]!.AsArray().Select(t => (string)t!));
        // A category posted with only a title list comes back holding all eight fields.
        Assert.Equal(8, saved["Categories"]![0]!["FieldActionLists"]!.AsObject().Count);
        // The stored document must match the save response as JSON text, so property order must
        // match too.
        Assert.Equal(saved.ToJsonString(), (await alice.GetFromJsonAsync<JsonNode>("Multilang/UserRules/self"))!.ToJsonString());
        // Bob's categories differ from Alice's fresh ones, showing that her save did not touch his
        // rules.
        Assert.NotEqual(saved["Categories"]!.ToJsonString(), (await bob.GetFromJsonAsync<JsonNode>("Multilang/UserRules/self"))!["Categories"]!.ToJsonString());
    }

    [Fact]
    public async Task ImportTakesTheOwnRulesOrThePickedUsersRules()
    {
        using var alice = host.Client("alice-token");
        using var bob = host.Client("bob-token");
        using var admin = host.Client("admin-token");
        var aliceLabel = (string)(await SaveRules(alice, "alice-" + Guid.NewGuid()))["Categories"]![0]!["Label"]!;
        var bobLabel = (string)(await SaveRules(bob, "bob-" + Guid.NewGuid()))["Categories"]![0]!["Label"]!;

        // One file with both users: alice's export with bob's rules added.
        var file = new MemoryStream();
        file.Write(await alice.GetByteArrayAsync("Multilang/UserRules/self/export"));
        // leaveOpen is true so the memory stream outlives the archive, whose disposal writes the
        // updated zip back; file.ToArray below depends on that.
        using (var zip = new ZipArchive(file, ZipArchiveMode.Update, true))
        using (var bobZip = new ZipArchive(new MemoryStream(await bob.GetByteArrayAsync("Multilang/UserRules/self/export"))))
        {
            // Only Bob's entry is copied, under the same name, so the combined file holds both
            // users' rules.
            var entry = bobZip.GetEntry($"user-rules/{Bob}.json")!;
            using var target = zip.CreateEntry(entry.FullName).Open();
            entry.Open().CopyTo(target);
        }

        // The admin is in neither entry, which the inspect response reports as ContainsCurrentUser
        // false next to both user ids in order.
        var inspect = await Post(admin, "import/inspect", file.ToArray());
        Assert.Equal(2, (int)inspect["UserSettingsCount"]!);
        Assert.False((bool)inspect["ContainsCurrentUser"]!);
        Assert.Equal([Alice, Bob], inspect["UserIds"]!.AsArray().Select(id => (string)id!));

        // Not in the file: the admin must pick one; nothing is saved until then.
        var before = await admin.GetStringAsync("Multilang/UserRules/self");
        var unpicked = await Post(admin, "import", file.ToArray());
        Assert.True((bool)unpicked["NeedsUserSelection"]!);
        Assert.Equal([Alice, Bob], unpicked["CandidateUserIds"]!.AsArray().Select(id => (string)id!));
        Assert.Equal(before, await admin.GetStringAsync("Multilang/UserRules/self"));

        // Bob is sent here in dashed D form and below in plain N form, so the route is expected to
        // accept either Guid format.
        Assert.Equal(1, (int)(await Post(admin, "import", file.ToArray(), Guid.Parse(Bob).ToString("D")))["UserSettingsImported"]!);
        Assert.Equal(bobLabel, (string)(await admin.GetFromJsonAsync<JsonNode>("Multilang/UserRules/self"))!["Categories"]![0]!["Label"]!);

        // In the file: the user's own rules win over a picked one.
        await SaveRules(alice, "changed");
        Assert.Equal(1, (int)(await Post(alice, "import", file.ToArray(), Bob))["UserSettingsImported"]!);
        Assert.Equal(aliceLabel, (string)(await alice.GetFromJsonAsync<JsonNode>("Multilang/UserRules/self"))!["Categories"]![0]!["Label"]!);
    }

    [Fact]
    public async Task ImportRefusesAMissingOrForeignFile()
    {
        using var alice = host.Client("alice-token");
        var foreign = new MemoryStream();
        using (var zip = new ZipArchive(foreign, ZipArchiveMode.Create, true))
        {
            zip.CreateEntry($"user-rules/{Alice}.json");
        }

        // A form with no file part at all, only a source user id, is expected to give 400.
        using var missing = await alice.PostAsync("Multilang/UserRules/self/import", new MultipartFormDataContent { { new StringContent(Alice), "sourceUserId" } });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        // An archive whose entry name looks right but whose content is empty is refused with this
        // exact message.
        Assert.Equal("This is not a Multilang export file.", (string)(await Post(alice, "import/inspect", foreign.ToArray(), expected: HttpStatusCode.BadRequest))["error"]!);
    }

    /// <summary>
    /// Sends the bytes as a multipart part named file with filename rules.zip, plus an optional
    /// sourceUserId field. It asserts the expected status and parses the JSON body, so callers
    /// expecting an error can still read its error field.
    /// </summary>
    private static async Task<JsonNode> Post(HttpClient client, string route, byte[] file, string? source = null, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", "rules.zip" } };
        if (source is not null)
        {
            form.Add(new StringContent(source), "sourceUserId");
        }

        using var response = await client.PostAsync("Multilang/UserRules/self/" + route, form);
        Assert.Equal(expected, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }
}
