/*
 * Runs UserRulesNormalizer.Normalize on an in-memory rules document and checks that it cleans the
 * document in place. Field keys come back lower-cased with all eight fields present, tokens get
 * canonical casing, and unknown tokens and languages outside the allowed list are dropped. A null
 * allowed list keeps every language. It then checks that ItemsProxyTransformer.GetActionList
 * expands a category's Fallback into the document's fallback list for that field.
 */
using Jellyfin.Plugin.Multilang.Data;
using Jellyfin.Plugin.Multilang.Rules;
using Jellyfin.Plugin.Multilang.Services;
using Xunit;

namespace Jellyfin.Plugins.Tests.Multilang;

public class UserRulesNormalizerTests
{
    /// <summary>
    /// The eight field keys every normalized action map must hold; they are compared after sorting,
    /// so their order here does not matter.
    /// </summary>
    private static readonly string[] Fields = ["title", "overview", "tagline", "poster", "logo", "banner", "thumb", "backdrop"];

    [Fact]
    public void Drops_unknown_and_disallowed_tokens_and_fills_every_field()
    {
        var category = new UserCategoryRule
        {
            FieldActionLists = new() { ["Poster"] = ["language:fi-fi", "Fallback", "Original"], ["overview"] = [] }
        };
        var rules = new UserRulesDocument
        {
            FallbackFieldActions = new()
            {
                ["title"] = ["language:EN-us", "Language:xx", "Bogus", "Clear"],
                ["overview"] = ["original", "Fallback", "Clear", "Language:fi-FI"],
                ["poster"] = ["Language:en-US"]
            },
            Categories = [category]
        };

        var result = UserRulesNormalizer.Normalize(rules, ["en-US", "fi-FI"]);

        Assert.Same(rules, result);
        Assert.Equal(Fields.Order(), rules.FallbackFieldActions.Keys.Order());
        Assert.Equal(Fields.Order(), category.FieldActionLists.Keys.Order());
        // Title and poster always end in Jellyfin and cannot be cleared; Clear ends a list.
        Assert.Equal(["Language:en-US", "Jellyfin"], rules.FallbackFieldActions["title"]);
        // Lower-case original is accepted, Fallback is dropped from the fallback list itself, and
        // everything after Clear, here Language:fi-FI, is cut.
        Assert.Equal(["Original", "Clear"], rules.FallbackFieldActions["overview"]);
        Assert.Equal(["Jellyfin"], rules.FallbackFieldActions["logo"]);
        // The category's Poster key becomes poster and fi-fi becomes fi-FI; Fallback stays in a
        // category list, and the Original after it is gone.
        Assert.Equal(["Language:fi-FI", "Fallback"], category.FieldActionLists["poster"]);
        // An empty list is filled with the lone Jellyfin action.
        Assert.Equal(["Jellyfin"], category.FieldActionLists["overview"]);

        // Without a list of allowed languages every language stays.
        var open = UserRulesNormalizer.Normalize(new UserRulesDocument { FallbackFieldActions = new() { ["tagline"] = ["Language:xx"] } }, null);
        Assert.Equal(["Language:xx"], open.FallbackFieldActions["tagline"]);

        // A category's Fallback continues with the fallback list of the field.
        Assert.Equal(["Language:fi-FI", "Language:en-US", "Jellyfin"], ItemsProxyTransformer.GetActionList(rules, category, "poster"));
    }
}
