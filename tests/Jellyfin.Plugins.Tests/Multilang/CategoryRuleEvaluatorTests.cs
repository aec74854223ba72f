/*
 * Unit-tests CategoryRuleEvaluator on hand-built FactsData. Facts builds one fixed record titled
 * The Ring in Japanese, with origin countries JP and production countries JP and KR; the kind and
 * the origin JSON can be changed. Req builds one requirement, and Eval wraps the requirements in a
 * rule and runs both Matches and Trace, requiring them to agree, so every case also checks the
 * trace.
 */
using Jellyfin.Plugin.Multilang.Data;
using Jellyfin.Plugin.Multilang.Rules;
using Xunit;
using E = Jellyfin.Plugin.Multilang.Rules.CategoryRuleEvaluator;

namespace Jellyfin.Plugins.Tests.Multilang;

public class CategoryRuleEvaluatorTests
{
    private static FactsData Facts(string kind = "movie", string origin = "[\"JP\"]") =>
        new("0123456789abcdef0123456789abcdef", "1", kind, "The Ring", "ja", "ja", origin, "[\"JP\",\"KR\"]",
            "[\"ja\"]", "", "[18,35]", 0, 0);

    private static UserCategoryRequirement Req(string relation, string[] fields, string[] values, bool useOr = false, bool useFieldOr = false) =>
        new() { Relation = relation, Fields = fields, Values = values, UseOr = useOr, UseFieldOr = useFieldOr };

    // Every case also checks that the trace's Result is what Matches answers.
    private static bool Eval(FactsData facts, bool matchAll, string[] scopes, params UserCategoryRequirement[] requirements)
    {
        var rule = new UserCategoryRule { MatchAllConditions = matchAll, Scopes = scopes, Requirements = requirements };
        var matches = E.Matches(rule, facts);
        Assert.Equal(matches, E.Trace(rule, facts).Result);
        return matches;
    }

    /// <summary>
    /// movie falls in scope M, collection in C and tvepisode in S; a tv item is outside M and C, so
    /// the rule fails even though its requirement holds.
    /// </summary>
    [Theory]
    [InlineData("movie", "M", true)]
    [InlineData("collection", "C", true)]
    [InlineData("tvepisode", "S", true)]
    [InlineData("tv", "M,C", false)]
    public void Scopes_cover_the_item_kind(string kind, string scopes, bool expected)
    {
        Assert.Equal(expected, Eval(Facts(kind), true, scopes.Split(','), Req(E.IsRelation, [E.OriginalLanguageField], ["ja"])));
    }

    [Fact]
    public void All_or_any_requirements()
    {
        var yes = Req(E.IsRelation, [E.OriginalLanguageField], ["ja"]);
        var no = Req(E.IsRelation, [E.OriginalLanguageField], ["en"]);
        // With MatchAllConditions one failing requirement sinks the rule, and without it one
        // passing requirement is enough; no requirements still match when any may match, while a
        // requirement with no values never matches.
        Assert.False(Eval(Facts(), true, ["M"], yes, no));
        Assert.True(Eval(Facts(), false, ["M"], yes, no));
        Assert.False(Eval(Facts(), false, ["M"], no));
        Assert.True(Eval(Facts(), false, ["M"]));
        Assert.False(Eval(Facts(), true, ["M"], Req(E.IsRelation, [E.OriginalLanguageField], [])));
    }

    /// <summary>
    /// Values JP and KR over origin [JP] and production [JP,KR]: with both joins AND, origin lacks
    /// KR, so false; OR over fields alone lets production hold both, so true; OR over values alone
    /// finds JP in each field, so true.
    /// </summary>
    [Theory]
    [InlineData(false, false, false)]
    [InlineData(false, true, true)]
    [InlineData(true, false, true)]
    public void Values_and_fields_join_by_UseOr_and_UseFieldOr(bool useOr, bool useFieldOr, bool expected)
    {
        // Origin countries: JP; production countries: JP, KR.
        var requirement = Req(E.IsRelation, [E.OriginCountryField, E.ProductionCountryField], ["JP", "KR"], useOr, useFieldOr);
        Assert.Equal(expected, Eval(Facts(), true, ["M"], requirement));
    }

    /// <summary>
    /// IsNot treats JA as equal to ja, Contains finds ring inside The Ring while Is needs the whole
    /// title, genre ids compare as text, and an unknown field or relation never matches.
    /// </summary>
    [Theory]
    [InlineData("IsNot", "OriginalLanguage", "en", true)]
    [InlineData("IsNot", "OriginalLanguage", "JA", false)]
    [InlineData("Contains", "OriginalTitle", "ring", true)]
    [InlineData("Is", "OriginalTitle", "ring", false)]
    [InlineData("Is", "Genre", "35", true)]
    [InlineData("Is", "AudioLanguage", "ja", false)]
    [InlineData("Is", "NoSuchField", "ja", false)]
    [InlineData("Like", "OriginalLanguage", "ja", false)]
    public void Relations_compare_field_values(string relation, string field, string value, bool expected)
    {
        Assert.Equal(expected, Eval(Facts(), true, ["M"], Req(relation, [field], [value])));
    }

    [Fact]
    public void Bad_json_gives_nothing()
    {
        // Invalid or empty JSON gives an empty array, numbers become strings and nulls are
        // dropped; a broken origin reads as no countries, so Is fails and IsNot passes.
        Assert.Empty(E.ParseJsonStringArray("not json"));
        Assert.Empty(E.ParseJsonStringArray(""));
        Assert.Equal(["18", "x"], E.ParseJsonStringArray("[18,\"x\",null]"));
        Assert.False(Eval(Facts(origin: "[broken"), true, ["M"], Req(E.IsRelation, [E.OriginCountryField], ["JP"])));
        Assert.True(Eval(Facts(origin: "[broken"), true, ["M"], Req(E.IsNotRelation, [E.OriginCountryField], ["JP"])));
    }
}
