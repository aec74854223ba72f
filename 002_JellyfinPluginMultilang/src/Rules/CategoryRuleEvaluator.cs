using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jellyfin.Plugin.Multilang.Data;

namespace Jellyfin.Plugin.Multilang.Rules {
    /// <summary>
    /// Decides whether a user category rule covers an item, from the item's cached TMDB facts.
    /// The field and relation names below are the ones the user rules page offers.
    /// </summary>
    public static class CategoryRuleEvaluator {
        public const string OriginalLanguageField = "OriginalLanguage";
        public const string OriginCountryField = "OriginCountry";
        public const string ProductionCountryField = "ProductionCountry";
        public const string SpokenLanguageField = "SpokenLanguage";
        public const string GenreField = "Genre";
        public const string OriginalTitleField = "OriginalTitle";
        public const string AudioLanguageField = "AudioLanguage";

        /// <summary>A value of the field equals the rule value.</summary>
        public const string IsRelation = "Is";
        /// <summary>No value of the field equals the rule value.</summary>
        public const string IsNotRelation = "IsNot";
        /// <summary>A value of the field contains the rule value as text.</summary>
        public const string ContainsRelation = "Contains";

        public static bool Matches(UserCategoryRule rule, FactsData facts) => Trace(rule, facts).Result;

        public static CategoryRuleTrace Trace(UserCategoryRule rule, FactsData facts) {
            var scope = ScopeOf(facts.Kind);
            var inScope = (rule.Scopes ?? []).Any(s => s.Equals(scope, StringComparison.OrdinalIgnoreCase));
            var requirements = (rule.Requirements ?? []).Select(r => TraceRequirement(r, facts)).ToArray();
            // A rule without requirements covers every item in its scopes.
            var result = inScope && (requirements.Length == 0
                || (rule.MatchAllConditions ? requirements.All(r => r.Result) : requirements.Any(r => r.Result)));
            return new CategoryRuleTrace(rule.Id, rule.Label, scope, inScope, rule.MatchAllConditions, requirements, result);
        }

        /// <summary>Values of a JSON array as strings (numbers in their JSON form); nothing for empty or bad JSON.</summary>
        public static string[] ParseJsonStringArray(string? json) {
            if (string.IsNullOrWhiteSpace(json)) return [];
            try {
                return (JsonSerializer.Deserialize<JsonElement[]>(json) ?? [])
                    .Where(e => e.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText())
                    .ToArray();
            } catch (JsonException) {
                return [];
            }
        }

        private static string ScopeOf(string kind) => kind switch {
            "movie" => "M",
            "collection" => "C",
            "tv" or "tvseason" or "tvepisode" => "S",
            _ => string.Empty
        };

        private static string[] FieldValues(string field, FactsData facts) => field switch {
            OriginalLanguageField => [facts.OriginalLanguage ?? string.Empty],
            OriginCountryField => ParseJsonStringArray(facts.OriginCountriesJson),
            ProductionCountryField => ParseJsonStringArray(facts.ProductionCountriesJson),
            SpokenLanguageField => ParseJsonStringArray(facts.SpokenLanguagesJson),
            GenreField => ParseJsonStringArray(facts.GenreTmdbIdsJson),
            OriginalTitleField => [facts.OriginalTitle ?? string.Empty],
            AudioLanguageField => [facts.AudioTrackLanguage ?? string.Empty],
            _ => []
        };

        private static RequirementTrace TraceRequirement(UserCategoryRequirement requirement, FactsData facts) {
            var values = (requirement.Values ?? []).Select(v => (v ?? string.Empty).Trim()).Where(v => v.Length > 0).ToArray();
            var factValues = (requirement.Fields ?? []).OfType<string>().Distinct()
                .ToDictionary(f => f, f => FieldValues(f, facts).Where(v => v.Length > 0).ToArray());
            bool FieldHolds(string[] have) => requirement.UseOr
                ? values.Any(v => Holds(requirement.Relation, have, v))
                : values.All(v => Holds(requirement.Relation, have, v));
            // A requirement without fields or values never holds, so a half-filled one matches nothing.
            var result = values.Length > 0 && factValues.Count > 0
                && (requirement.UseFieldOr ? factValues.Values.Any(FieldHolds) : factValues.Values.All(FieldHolds));
            return new RequirementTrace(requirement.Fields ?? [], requirement.Relation, values, requirement.UseOr, requirement.UseFieldOr, factValues, result);
        }

        private static bool Holds(string relation, string[] have, string value) => relation switch {
            IsRelation => have.Contains(value, StringComparer.OrdinalIgnoreCase),
            IsNotRelation => !have.Contains(value, StringComparer.OrdinalIgnoreCase),
            ContainsRelation => have.Any(h => h.Contains(value, StringComparison.OrdinalIgnoreCase)),
            _ => false
        };
    }

    /// <summary>How a rule was evaluated for one item; Result is what Matches answers.</summary>
    public sealed record CategoryRuleTrace(
        string Id,
        string Label,
        string ItemScope,
        bool InScope,
        bool MatchAllConditions,
        RequirementTrace[] Requirements,
        bool Result);

    /// <summary>How one requirement was evaluated, with the fact values it compared.</summary>
    public sealed record RequirementTrace(
        string[] Fields,
        string Relation,
        string[] Values,
        bool UseOr,
        bool UseFieldOr,
        Dictionary<string, string[]> FactValues,
        bool Result);
}
