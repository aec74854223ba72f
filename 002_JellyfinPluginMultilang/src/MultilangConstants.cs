/*
 * Holds the shared field names, asset kinds and action words for the plugin's per-field settings.
 * It also has two helpers: one marks the fields that need a Jellyfin fallback, and one builds a
 * default action list for every field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jellyfin.Plugin.Multilang {
    internal static class MultilangConstants {
        public const int RefreshConcurrency = 4;
        public static readonly string[] TextFields = { "title", "overview", "tagline" };
        public static readonly string[] AssetKinds = { "poster", "logo", "banner", "thumb", "backdrop" };
        /// <summary>
        /// ActionFields is the text fields followed by the asset kinds, in that order, and
        /// DefaultActionLists takes its keys from this array.
        /// </summary>
        public static readonly string[] ActionFields = { "title", "overview", "tagline", "poster", "logo", "banner", "thumb", "backdrop" };
        public const string JellyfinAction = "Jellyfin";
        public const string OriginalAction = "Original";
        public const string FallbackAction = "Fallback";
        public const string ClearAction = "Clear";
        public const string LanguagePrefix = "Language:";
        public const string TitleField = "title";
        public const string OverviewField = "overview";
        public const string TaglineField = "tagline";
        public const string PosterKind = "poster";
        public const string LogoKind = "logo";
        public const string BannerKind = "banner";
        public const string ThumbKind = "thumb";
        public const string BackdropKind = "backdrop";

        /// <summary>
        /// The match ignores case, so "Title" or "POSTER" return true, while every other field,
        /// such as "logo" or "overview", returns false.
        /// </summary>
        public static bool RequiresJellyfinFallback(string field) =>
            field.Equals(TitleField, StringComparison.OrdinalIgnoreCase) ||
            field.Equals(PosterKind, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each call builds a new dictionary with a separate one-element array per field, so
        /// changing one field's list leaves the others alone, and key lookups ignore case.
        /// </summary>
        public static Dictionary<string, string[]> DefaultActionLists() =>
            ActionFields.ToDictionary(
                field => field,
                _ => new[] { JellyfinAction },
                StringComparer.OrdinalIgnoreCase);
    }
}
