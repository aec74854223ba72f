using System;
using System.Collections.Generic;
using System.Linq;
using Jellyfin.Plugin.Multilang.Data;

namespace Jellyfin.Plugin.Multilang.Rules {
    /// <summary>
    /// Cleans a user rules document before it is stored: every action field gets a list, unknown
    /// tokens and languages outside the allowed ones are dropped.
    /// </summary>
    public static class UserRulesNormalizer {
        /// <summary>Cleans the document in place and returns it. A null allowed list keeps every language.</summary>
        public static UserRulesDocument Normalize(UserRulesDocument rules, IEnumerable<string>? allowedLanguages) {
            var allowed = allowedLanguages?.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToArray();
            rules.FallbackFieldActions = NormalizeLists(rules.FallbackFieldActions, allowed, false);
            rules.Categories = (rules.Categories ?? []).Where(c => c is not null).ToArray();
            foreach (var category in rules.Categories) {
                category.FieldActionLists = NormalizeLists(category.FieldActionLists, allowed, true);
            }

            return rules;
        }

        private static Dictionary<string, string[]> NormalizeLists(Dictionary<string, string[]>? lists, string[]? allowed, bool category) =>
            MultilangConstants.ActionFields.ToDictionary(
                field => field,
                field => NormalizeList(
                    field,
                    lists?.FirstOrDefault(kv => kv.Key.Equals(field, StringComparison.OrdinalIgnoreCase)).Value ?? [],
                    allowed,
                    category),
                StringComparer.OrdinalIgnoreCase);

        private static string[] NormalizeList(string field, string[] tokens, string[]? allowed, bool category) {
            var result = new List<string>();
            foreach (var raw in tokens) {
                var token = Canonical((raw ?? string.Empty).Trim(), field, allowed, category);
                if (token is null || result.Contains(token, StringComparer.OrdinalIgnoreCase)) continue;
                result.Add(token);
                // Jellyfin, Clear and Fallback end the list: no later action could apply.
                if (token is MultilangConstants.JellyfinAction or MultilangConstants.ClearAction or MultilangConstants.FallbackAction) break;
            }

            if (MultilangConstants.RequiresJellyfinFallback(field) &&
                result.LastOrDefault() is not (MultilangConstants.JellyfinAction or MultilangConstants.FallbackAction)) {
                result.Add(MultilangConstants.JellyfinAction);
            }

            return result.Count == 0 ? [MultilangConstants.JellyfinAction] : result.ToArray();
        }

        private static string? Canonical(string token, string field, string[]? allowed, bool category) {
            if (token.StartsWith(MultilangConstants.LanguagePrefix, StringComparison.OrdinalIgnoreCase)) {
                var language = token[MultilangConstants.LanguagePrefix.Length..].Trim();
                var match = allowed is null ? language : allowed.FirstOrDefault(l => l.Equals(language, StringComparison.OrdinalIgnoreCase));
                return string.IsNullOrEmpty(match) ? null : MultilangConstants.LanguagePrefix + match;
            }

            var known = new[] {
                MultilangConstants.JellyfinAction,
                MultilangConstants.OriginalAction,
                MultilangConstants.ClearAction,
                MultilangConstants.FallbackAction
            }.FirstOrDefault(k => k.Equals(token, StringComparison.OrdinalIgnoreCase));
            return known switch {
                // Title and poster always fall back to Jellyfin, so they cannot be cleared.
                MultilangConstants.ClearAction when MultilangConstants.RequiresJellyfinFallback(field) => null,
                // Only a category can fall back to the fallback lists.
                MultilangConstants.FallbackAction when !category => null,
                _ => known
            };
        }
    }
}
