/*
 * Rewrites Jellyfin item-list JSON according to a user's rule document, and builds a genre list
 * from stored TMDB genre names. TransformItemsResponse parses the body and gathers item objects
 * from a bare array, a paged object's Items array or a single object. It loads stored facts for
 * their ids, optionally filters by TMDB genre ids, and replaces titles, overviews, taglines, image
 * tags and genres through ApplyRules. It then re-sorts through ItemsProxySorting, using article
 * lists keyed by each item's resolved title language. Each field walks an ordered action list
 * taken from the first matching category or from the fallback lists, and the first action that
 * yields a non-blank value wins. Bodies that fail to parse or carry no usable ids are returned
 * unchanged.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.Multilang.Configuration;
using Jellyfin.Plugin.Multilang.Data;
using Jellyfin.Plugin.Multilang.Rules;
using Jellyfin.Plugin.Multilang.Services.Refresh;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.Multilang.Services;

/// <summary>
/// Keeps no per-request state: every call builds its own dictionaries, so the injected services are
/// the only shared state.
/// </summary>
public sealed class ItemsProxyTransformer
{
    private readonly TranslationStore _store;
    private readonly ILibraryManager _libraryManager;
    private readonly SortArticleCatalog _articleCatalog;
    private readonly RefreshService _refreshService;

    public ItemsProxyTransformer(TranslationStore store, ILibraryManager libraryManager, SortArticleCatalog articleCatalog, RefreshService refreshService)
    {
        _store = store;
        _libraryManager = libraryManager;
        _articleCatalog = articleCatalog;
        _refreshService = refreshService;
    }

    public ItemsProxyTransformResult TransformItemsResponse(string body, UserRulesDocument rules, ItemsProxyControls controls)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            // Malformed JSON is passed through untouched with no ids.
            return new ItemsProxyTransformResult(body, []);
        }

        // JsonNode.Parse returns null for a literal null body, which is handled the same way.
        if (root is null) return new ItemsProxyTransformResult(body, []);

        // ToArray materializes the lazy iterator before any node is mutated or removed below.
        var items = CollectItemObjects(root).ToArray();
        var ids = GetItemIds(items);
        // With no usable ids nothing can be looked up, so the original text is returned rather
        // than a re-serialized copy.
        if (ids.Length == 0)
        {
            return new ItemsProxyTransformResult(body, ids);
        }
        // Falls back to default settings when the plugin instance is not available.
        var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();

        var sortCulture = ItemsProxySorting.GetSortCulture(ItemsProxySorting.ResolveSortLocale(rules.SortLocale, controls.ClientLocale));
        // Genre filtering is honored only when rules are enabled, so localGenreIds is non-empty
        // only in that case.
        var localGenreIds = rules.Enabled ? ItemsProxyRequestBuilder.ParseLocalGenreIds(controls.GenreIds) : [];
        if (rules.Enabled || localGenreIds.Length > 0)
        {
            _refreshService.EnqueueOnTheFlyMissing(ids);
        }

        // Facts are loaded only when rules or genre filtering need them; otherwise an empty map
        // makes every later lookup miss.
        var factsByItem = rules.Enabled || localGenreIds.Length > 0
            ? _store.GetFactsForItems(ids)
            : new Dictionary<string, FactsData>(StringComparer.OrdinalIgnoreCase);

        // Filter by the selected genres using the cached TMDB facts.
        if (localGenreIds.Length > 0)
        {
            FilterRootByGenres(root, factsByItem, localGenreIds);
            // Items and ids are collected again after filtering, so the rules and the returned ids
            // cover only the kept items.
            items = CollectItemObjects(root).ToArray();
            ids = GetItemIds(items);
        }

        // Maps item id to the language its title was resolved in, which is used below to pick sort
        // articles.
        var titleLanguages = rules.Enabled ? ApplyRules(items, ids, rules, controls.ClientLocale, factsByItem) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var jellyfinTitleLanguages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Cache sort articles per resolved language so they are not reloaded per item.
        var sortArticlesByLanguage = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // The callback returns the articles to ignore when sorting an item. It uses the
        // rule-resolved title language if there is one, else the library item's preferred metadata
        // language, else the configured fallback. Example: the first item resolved through
        // Language:de loads the article list for de, and every later de item reuses it.
        ItemsProxySorting.Apply(root, controls, sortCulture, item =>
        {
            var itemId = TryGetItemId(item);
            var sortLanguage = itemId is not null && titleLanguages.TryGetValue(itemId, out var titleLanguage)
                ? titleLanguage
                : ResolveJellyfinTitleLanguage(itemId, config, jellyfinTitleLanguages);
            if (!sortArticlesByLanguage.TryGetValue(sortLanguage, out var sortArticles))
            {
                sortArticles = ItemsProxySorting.GetSortArticles(_articleCatalog, config.ArticleEntries, sortLanguage, config.IgnoreArticlesWhenSorting);
                sortArticlesByLanguage[sortLanguage] = sortArticles;
            }
            return sortArticles;
        });

        // Serialized compactly; the returned ids are the post-filter set.
        return new ItemsProxyTransformResult(root.ToJsonString(new JsonSerializerOptions { WriteIndented = false }), ids);
    }

    /// <summary>
    /// Keeps only items whose stored TMDB genre ids intersect the requested ones; items without an
    /// id or without stored facts are dropped. Example: wanted {16, 35} keeps an item with [18, 35]
    /// and drops one with [18].
    /// </summary>
    private static void FilterRootByGenres(JsonNode root, IReadOnlyDictionary<string, FactsData> factsByItem, int[] genreIds)
    {
        var wanted = genreIds.ToHashSet();
        bool MatchesGenre(JsonObject item)
        {
            var itemId = TryGetItemId(item);
            return itemId is not null
                && factsByItem.TryGetValue(itemId, out var facts)
                && ParseJsonIntArray(facts.GenreTmdbIdsJson).Any(wanted.Contains);
        }

        // Paged result: TotalRecordCount becomes the filtered length and StartIndex is reset to 0,
        // so the counts describe only this filtered page.
        if (root is JsonObject obj && obj["Items"] is JsonArray itemsArray)
        {
            var filtered = itemsArray.OfType<JsonObject>().Where(MatchesGenre).ToArray();
            // Clear detaches the nodes so they can be added again, because a JsonNode cannot be
            // added while it still has a parent.
            itemsArray.Clear();
            foreach (var item in filtered) itemsArray.Add(item);
            obj["TotalRecordCount"] = filtered.Length;
            obj["StartIndex"] = 0;
            return;
        }

        // A single-object root matches neither branch and is left unfiltered.
        if (root is JsonArray arr)
        {
            var filtered = arr.OfType<JsonObject>().Where(MatchesGenre).ToArray();
            arr.Clear();
            foreach (var item in filtered) arr.Add(item);
        }
    }

    /// <summary>
    /// Builds a Jellyfin-shaped genre array for one media type and locale. It returns false with an
    /// empty body when no non-blank name exists. Ids are synthetic "tmdb-" plus the TMDB id. For
    /// media "movie", each entry gets MovieCount 1 and SeriesCount 0; for "tv" the reverse; for
    /// anything else both are 0.
    /// </summary>
    public bool TryBuildGenresResponse(string media, string locale, out string body)
    {
        var names = _store.GetGenreNames(media, locale);
        if (names.Count == 0)
        {
            body = string.Empty;
            return false;
        }

        // The same locale is passed as both the rule locale and the client locale when resolving
        // the sort culture.
        var sortCulture = ItemsProxySorting.GetSortCulture(ItemsProxySorting.ResolveSortLocale(locale, locale));
        var nameComparer = StringComparer.Create(sortCulture, ignoreCase: true);
        var genres = names
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .OrderBy(kv => kv.Value, nameComparer)
            .Select(g => new JsonObject
            {
                ["Name"] = g.Value,
                ["Id"] = "tmdb-" + g.Key.ToString(CultureInfo.InvariantCulture),
                ["Type"] = "Genre",
                ["ChildCount"] = 0,
                ["BackdropImageTags"] = new JsonArray(),
                ["LocationType"] = "Virtual",
                ["MediaType"] = "Unknown",
                ["TrailerCount"] = 0,
                ["MovieCount"] = media.Equals("movie", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                ["SeriesCount"] = media.Equals("tv", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                ["ProgramCount"] = 0,
                ["EpisodeCount"] = 0,
                ["SongCount"] = 0,
                ["AlbumCount"] = 0,
                ["ArtistCount"] = 0
            })
            .ToArray();

        // Stored names can all be blank, which leaves nothing after the filter.
        if (genres.Length == 0)
        {
            body = string.Empty;
            return false;
        }

        var rootArray = new JsonArray();
        foreach (var genre in genres) rootArray.Add(genre);
        body = rootArray.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        return true;
    }

    /// <summary>
    /// Rewrites each item in place and returns a map from item id to the language of the title that
    /// was used. Translations and assets for every language any rule mentions are loaded in one
    /// batch per call, not per item.
    /// </summary>
    private Dictionary<string, string> ApplyRules(
        IEnumerable<JsonObject> items,
        string[] ids,
        UserRulesDocument rules,
        string clientLocale,
        IReadOnlyDictionary<string, FactsData> factsByItem)
    {
        var neededLanguages = GetNeededLanguages(rules);
        var translations = _store.GetTranslations(ids, neededLanguages);
        var assets = _store.GetAssets(ids, neededLanguages);
        var classificationFactsByItem = GetClassificationFacts(rules, factsByItem);
        var resolvedTitleLanguages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var movieGenreNames = _store.GetGenreNames("movie", clientLocale);
        var tvGenreNames = _store.GetGenreNames("tv", clientLocale);

        foreach (var item in items)
        {
            var itemId = TryGetItemId(item);
            if (itemId is null) continue;
            // Items without stored facts are left exactly as Jellyfin sent them.
            if (!factsByItem.TryGetValue(itemId, out var facts)) continue;
            translations.TryGetValue(itemId, out var translationMap);
            // The indexer cannot miss, because the classification map holds every key of
            // factsByItem.
            var classificationFacts = classificationFactsByItem[itemId];
            // Effective is the first category sharing the matched label, so duplicate labels use
            // the first one's action lists; with no match it is null and the fallback lists apply.
            var effectiveCategory = PickCategoryMatch(rules, classificationFacts).Effective;

            var titleResolution = ResolveField("title", GetActionList(rules, effectiveCategory, "title"), facts, translationMap);
            // Change is false when the Jellyfin action wins or when no title resolves, which keeps
            // the server's Name.
            if (titleResolution.Change) item["Name"] = titleResolution.Value ?? string.Empty;
            // Language is set only for a resolved value. For Original it is the facts' original
            // language, which may be blank and is then not recorded.
            if (!string.IsNullOrWhiteSpace(titleResolution.Language)) resolvedTitleLanguages[itemId] = titleResolution.Language;

            var overviewResolution = ResolveField("overview", GetActionList(rules, effectiveCategory, "overview"), facts, translationMap);
            if (overviewResolution.Change)
            {
                // Jellyfin serializes null overview as an empty string, so missing translation must remove the key.
                if (string.IsNullOrWhiteSpace(overviewResolution.Value)) item.Remove("Overview");
                else item["Overview"] = overviewResolution.Value;
            }

            var taglineResolution = ResolveField("tagline", GetActionList(rules, effectiveCategory, "tagline"), facts, translationMap);
            // An empty resolution clears the taglines instead of keeping Jellyfin's.
            if (taglineResolution.Change) item["Taglines"] = string.IsNullOrWhiteSpace(taglineResolution.Value) ? new JsonArray() : new JsonArray(taglineResolution.Value);

            assets.TryGetValue(itemId, out var assetMap);
            // An unresolved poster leaves Jellyfin's image, while an unresolved logo, banner,
            // thumb or backdrop is cleared.
            ApplyImageAsset(item, "Primary", ResolveAsset("poster", GetActionList(rules, effectiveCategory, "poster"), assetMap));
            ApplyImageAsset(item, "Logo", ResolveAsset("logo", GetActionList(rules, effectiveCategory, "logo"), assetMap));
            ApplyImageAsset(item, "Banner", ResolveAsset("banner", GetActionList(rules, effectiveCategory, "banner"), assetMap));
            ApplyImageAsset(item, "Thumb", ResolveAsset("thumb", GetActionList(rules, effectiveCategory, "thumb"), assetMap));
            ApplyBackdropAsset(item, ResolveAsset("backdrop", GetActionList(rules, effectiveCategory, "backdrop"), assetMap));
            // Genres are replaced whatever the field actions say, using names in the client
            // locale.
            ApplyGenres(item, facts, movieGenreNames, tvGenreNames);
        }

        return resolvedTitleLanguages;
    }

    /// <summary>
    /// Memoizes per id within one response. A blank id returns the fallback without caching, and a
    /// null fallback is stored as an empty string.
    /// </summary>
    private string ResolveJellyfinTitleLanguage(string? itemId, PluginConfiguration config, Dictionary<string, string> resolvedLanguages)
    {
        if (string.IsNullOrWhiteSpace(itemId)) return config.JellyfinTitleLanguageFallback;
        if (resolvedLanguages.TryGetValue(itemId, out var cached)) return cached;

        string? language;
        // Ids from TryGetItemId are 32 hex digits, which Guid.TryParse accepts; a missing library
        // item yields null and therefore the fallback.
        language = Guid.TryParse(itemId, out var guid)
            ? _libraryManager.GetItemById(guid)?.GetPreferredMetadataLanguage()
            : null;
        language = string.IsNullOrWhiteSpace(language) ? config.JellyfinTitleLanguageFallback : language;
        resolvedLanguages[itemId] = language ?? string.Empty;
        return resolvedLanguages[itemId];
    }

    /// <summary>
    /// Example: actions ["Language:de", "Jellyfin", "Original", "Language:DE"] yield ["de",
    /// "Original"]; Jellyfin and Fallback tokens add nothing. Original stays its own key, matching
    /// how ResolveField and ResolveAsset look up original-language values.
    /// </summary>
    public string[] GetNeededLanguages(UserRulesDocument rules)
    {
        var categoryActions = (rules.Categories ?? []).SelectMany(c => GetAllActionTokens(c.FieldActionLists));
        var fallbackActions = GetAllActionTokens(rules.FallbackFieldActions);
        var flat = new List<string>();
        foreach (var action in categoryActions) AddLanguageAction(flat, action);
        foreach (var action in fallbackActions) AddLanguageAction(flat, action);

        return flat.Where(l => !string.IsNullOrWhiteSpace(l)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Categories are tried in list order and the first match wins. Example: for [Anime, Kids,
    /// Anime] where only the second Anime matches, the result holds that one as matched, the first
    /// Anime as effective, and the flag true. Labels compare trimmed and case-sensitive.
    /// </summary>
    public ItemsProxyCategoryMatch PickCategoryMatch(UserRulesDocument rules, FactsData facts)
    {
        foreach (var category in rules.Categories ?? [])
        {
            if (!CategoryRuleEvaluator.Matches(category, facts)) continue;
            var effective = (rules.Categories ?? []).FirstOrDefault(first => SameCategoryLabel(first.Label, category.Label)) ?? category;
            return new ItemsProxyCategoryMatch(category, effective, !ReferenceEquals(category, effective));
        }

        return new ItemsProxyCategoryMatch(null, null, false);
    }

    /// <summary>
    /// Single-item form: wraps the facts in a one-entry map keyed by ItemId and returns that entry,
    /// aggregated if it is a collection.
    /// </summary>
    public FactsData GetClassificationFacts(UserRulesDocument rules, FactsData facts)
    {
        return GetClassificationFacts(rules, new Dictionary<string, FactsData> { [facts.ItemId] = facts })[facts.ItemId];
    }

    private IReadOnlyDictionary<string, FactsData> GetClassificationFacts(UserRulesDocument rules, IReadOnlyDictionary<string, FactsData> facts)
    {
        // When collections are trusted, their own TMDB facts classify them unchanged.
        if (rules.TrustTmdbCollections) return facts;

        // Kind must equal "collection" exactly here, unlike the case-insensitive checks in
        // GenreMediaForFacts. Child facts for all collections are then fetched in a single store
        // call.
        var collectionChildIds = facts.Values
            .Where(fact => fact.Kind == "collection")
            .ToDictionary(fact => fact.ItemId, fact => _store.GetCollectionMovies(fact.TmdbId), StringComparer.OrdinalIgnoreCase);
        var childFacts = _store.GetFactsForItems(collectionChildIds.Values.SelectMany(ids => ids));
        // A case-insensitive copy, so the caller's map is not modified.
        var result = new Dictionary<string, FactsData>(facts, StringComparer.OrdinalIgnoreCase);
        foreach (var (collectionId, childIds) in collectionChildIds)
        {
            result[collectionId] = AggregateCollectionFacts(
                facts[collectionId],
                childIds.Where(childFacts.ContainsKey).Select(id => childFacts[id]).ToArray());
        }

        return result;
    }

    /// <summary>
    /// Rebuilds the classification fields from the children, and the record copy keeps the
    /// collection's values for every other field. Example: child original languages "ja", " JA" and
    /// "" give OriginalLanguage "ja". Children "ja" and "en" give an empty OriginalLanguage, while
    /// OriginalLanguageAll becomes "ja,en".
    /// </summary>
    public static FactsData AggregateCollectionFacts(FactsData facts, FactsData[] childFacts)
    {
        if (childFacts.Length == 0) return facts;

        // Keep ambiguous classification data untranslatable rather than borrowing the first child's language.
        var originalLanguage = SharedSingle(childFacts.Select(child => child.OriginalLanguage));
        var audioTrackLanguage = SharedSingle(childFacts.Select(child => child.AudioTrackLanguage));
        return facts with
        {
            OriginalLanguage = originalLanguage,
            OriginalLanguageAll = string.Join(",", childFacts.Select(child => child.OriginalLanguage).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase)),
            OriginCountriesJson = JsonSerializer.Serialize(UnionJsonArrays(childFacts.Select(child => child.OriginCountriesJson))),
            ProductionCountriesJson = JsonSerializer.Serialize(UnionJsonArrays(childFacts.Select(child => child.ProductionCountriesJson))),
            SpokenLanguagesJson = JsonSerializer.Serialize(UnionJsonArrays(childFacts.Select(child => child.SpokenLanguagesJson))),
            AudioTrackLanguage = audioTrackLanguage,
            GenreTmdbIdsJson = JsonSerializer.Serialize(UnionJsonArrays(childFacts.Select(child => child.GenreTmdbIdsJson)))
        };
    }

    /// <summary>
    /// A field absent from the chosen lists means ["Jellyfin"], which keeps the server value.
    /// Example: category title list ["Language:fr", "Fallback", "Language:it"] with fallback
    /// ["Original"] gives ["Language:fr", "Original"], so tokens after Fallback are dropped. The
    /// fallback lists are not expanded, which stops the recursion after one level.
    /// </summary>
    public static IReadOnlyList<string> GetActionList(UserRulesDocument rules, UserCategoryRule? category, string field)
    {
        var actions = category is null ? rules.FallbackFieldActions : category.FieldActionLists;
        var list = actions is not null && actions.TryGetValue(field, out var value) ? value : ["Jellyfin"];
        // A category's "Fallback" action continues with the fallback lists.
        return category is not null && list.Contains(MultilangConstants.FallbackAction)
            ? [.. list.TakeWhile(a => a != MultilangConstants.FallbackAction), .. GetActionList(rules, null, field)]
            : list;
    }

    /// <summary>
    /// Walks actions in order. Jellyfin stops at once with no change, so later actions are never
    /// tried; unknown tokens are skipped; Original and Language:xx succeed on a non-blank value.
    /// For the title, Original prefers facts.OriginalTitle and otherwise reads the translation
    /// stored under "Original". If nothing resolves, the title stays unchanged, but other fields
    /// resolve to an empty change.
    /// </summary>
    public static ItemsProxyResolvedText ResolveField(string field, IReadOnlyList<string> actions, FactsData facts, Dictionary<string, Dictionary<string, string>>? byLang, Action<ItemsProxyResolutionAttempt>? trace = null)
    {
        foreach (var action in actions)
        {
            if (action.Equals("Jellyfin", StringComparison.OrdinalIgnoreCase))
            {
                trace?.Invoke(new ItemsProxyResolutionAttempt(action, "Jellyfin", "", true, true, null, "Use Jellyfin value"));
                return new ItemsProxyResolvedText(false, null, null);
            }
            var original = action.Equals("Original", StringComparison.OrdinalIgnoreCase);
            if (!original && !action.StartsWith("Language:", StringComparison.OrdinalIgnoreCase)) continue;
            var lang = original ? "Original" : action["Language:".Length..];
            var originalTitle = original && field == "title" && !string.IsNullOrWhiteSpace(facts.OriginalTitle);
            var value = originalTitle ? facts.OriginalTitle : GetTranslatedField(byLang, lang, field);
            var resolved = !string.IsNullOrWhiteSpace(value);
            trace?.Invoke(new ItemsProxyResolutionAttempt(action, originalTitle ? "OriginalTitle" : "Translation", originalTitle ? "facts.original_title" : $"{lang}/{field}", resolved, resolved, value, resolved ? "Value found" : "Value missing or empty"));
            // For Original, the reported language is the facts' original language, not the
            // "Original" key.
            if (resolved) return new ItemsProxyResolvedText(true, value, original ? facts.OriginalLanguage : lang);
        }
        return field == "title" ? new ItemsProxyResolvedText(false, null, null) : new ItemsProxyResolvedText(true, string.Empty, null);
    }

    /// <summary>
    /// Same walk over image assets, keyed by kind and then language. Example: ["Language:en",
    /// "Original"] with only an Original logo returns that URL. With neither present, a logo
    /// resolves to an empty change and a poster to no change.
    /// </summary>
    public static ItemsProxyResolvedAsset ResolveAsset(string kind, IReadOnlyList<string> actions, Dictionary<string, Dictionary<string, string>>? byKind, Action<ItemsProxyResolutionAttempt>? trace = null)
    {
        foreach (var action in actions)
        {
            if (action.Equals("Jellyfin", StringComparison.OrdinalIgnoreCase))
            {
                trace?.Invoke(new ItemsProxyResolutionAttempt(action, "Jellyfin", "", true, true, null, "Use Jellyfin image"));
                return new ItemsProxyResolvedAsset(false, null);
            }
            var original = action.Equals("Original", StringComparison.OrdinalIgnoreCase);
            if (!original && !action.StartsWith("Language:", StringComparison.OrdinalIgnoreCase))
                continue;
            var lang = original ? "Original" : action["Language:".Length..];
            var value = GetAsset(byKind, kind, lang);
            var resolved = !string.IsNullOrWhiteSpace(value);
            trace?.Invoke(new ItemsProxyResolutionAttempt(action, "Asset", $"{kind}/{lang}", resolved, resolved, value, resolved ? "Asset found" : "Asset missing"));
            if (resolved) return new ItemsProxyResolvedAsset(true, value);
        }
        return kind == "poster" ? new ItemsProxyResolvedAsset(false, null) : new ItemsProxyResolvedAsset(true, string.Empty);
    }

    /// <summary>
    /// A missing map, language or field yields null, which callers count as unresolved.
    /// </summary>
    public static string? GetTranslatedField(Dictionary<string, Dictionary<string, string>>? byLang, string lang, string field)
        => byLang?.TryGetValue(lang, out var fields) == true && fields.TryGetValue(field, out var value) ? value : null;

    public static string? GetAsset(Dictionary<string, Dictionary<string, string>>? byKind, string kind, string lang)
        => byKind?.TryGetValue(kind, out var langs) == true && langs.TryGetValue(lang, out var value) ? value : null;

    /// <summary>
    /// Prefixes and percent-encodes the URL, for example "a b" becomes "ml:a%20b".
    /// </summary>
    public static string ToImageTag(string url) => "ml:" + Uri.EscapeDataString(url);
    /// <summary>
    /// Blank, malformed or literal null JSON yields an empty array, so bad stored data behaves as
    /// having no genres.
    /// </summary>
    public static int[] ParseJsonIntArray(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<int[]>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Counts top-level array elements; an object, a null literal or a malformed body gives 0.
    /// </summary>
    public static int CountRootArrayItems(string body)
    {
        try
        {
            return JsonNode.Parse(body) is JsonArray arr ? arr.Count : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Collections count as movie, and seasons and episodes as tv; any other kind returns empty,
    /// which skips genre rewriting.
    /// </summary>
    public static string GenreMediaForFacts(FactsData facts)
    {
        if (facts.Kind.Equals("movie", StringComparison.OrdinalIgnoreCase) ||
            facts.Kind.Equals("collection", StringComparison.OrdinalIgnoreCase))
            return "movie";
        if (facts.Kind.Equals("tv", StringComparison.OrdinalIgnoreCase) ||
            facts.Kind.Equals("tvseason", StringComparison.OrdinalIgnoreCase) ||
            facts.Kind.Equals("tvepisode", StringComparison.OrdinalIgnoreCase))
            return "tv";
        return string.Empty;
    }

    private static void ApplyImageAsset(JsonObject item, string imageType, ItemsProxyResolvedAsset asset)
    {
        if (!asset.Change) return;
        // Creates ImageTags when it is absent or not an object, replacing any non-object value.
        if (item["ImageTags"] is not JsonObject imageTags)
        {
            imageTags = new JsonObject();
            item["ImageTags"] = imageTags;
        }
        // An empty value removes the tag rather than keeping Jellyfin's.
        if (string.IsNullOrWhiteSpace(asset.Value)) imageTags.Remove(imageType);
        else imageTags[imageType] = ToImageTag(asset.Value);
    }

    private static void ApplyBackdropAsset(JsonObject item, ItemsProxyResolvedAsset asset)
    {
        if (!asset.Change) return;
        // Backdrops become exactly one tag or none, and existing backdrop tags are discarded
        // either way.
        item["BackdropImageTags"] = string.IsNullOrWhiteSpace(asset.Value) ? new JsonArray() : new JsonArray(ToImageTag(asset.Value));
    }

    /// <summary>
    /// Replaces Genres and GenreItems with localized names in the stored TMDB order. Example: ids
    /// [5, 7] with only 5 named "Drama" give Genres ["Drama"] and one GenreItem with Id "tmdb-5".
    /// </summary>
    private static void ApplyGenres(
        JsonObject item,
        FactsData facts,
        IReadOnlyDictionary<int, string> movieGenreNames,
        IReadOnlyDictionary<int, string> tvGenreNames)
    {
        var media = GenreMediaForFacts(facts);
        if (media.Length == 0) return;

        var namesById = media == "movie" ? movieGenreNames : tvGenreNames;
        var genres = ParseJsonIntArray(facts.GenreTmdbIdsJson)
            .Select(id => (Id: id, Name: namesById.TryGetValue(id, out var name) ? name : string.Empty))
            // Never invent a replacement genre name: unmapped TMDB IDs stay out of the compatibility fields rather
            // than exposing TMDB language-specific English fallback names.
            .Where(g => !string.IsNullOrWhiteSpace(g.Name))
            .ToArray();
        // With no named genre, the item keeps Jellyfin's genres.
        if (genres.Length == 0) return;

        item["Genres"] = new JsonArray(genres.Select(g => JsonValue.Create(g.Name)).ToArray());
        var genreItems = new JsonArray();
        foreach (var genre in genres)
        {
            genreItems.Add(new JsonObject
            {
                ["Name"] = genre.Name,
                ["Id"] = "tmdb-" + genre.Id.ToString(CultureInfo.InvariantCulture)
            });
        }
        item["GenreItems"] = genreItems;
    }

    /// <summary>
    /// Blank and unrecognized ids are dropped and duplicates collapse case-insensitively, so each
    /// id is queried once.
    /// </summary>
    private static string[] GetItemIds(IEnumerable<JsonObject> items)
    {
        return items.Select(TryGetItemId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Lazily yields the entries of a bare array or of a paged Items array; any other object counts
    /// as one item. Non-object entries are skipped.
    /// </summary>
    private static IEnumerable<JsonObject> CollectItemObjects(JsonNode root)
    {
        if (root is JsonArray arr)
        {
            foreach (var child in arr.OfType<JsonObject>()) yield return child;
            yield break;
        }

        if (root is JsonObject obj)
        {
            if (obj["Items"] is JsonArray items)
            {
                foreach (var child in items.OfType<JsonObject>()) yield return child;
                yield break;
            }

            yield return obj;
        }
    }

    private static string? TryGetItemId(JsonObject item)
    {
        var raw = item["Id"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // GUID ids go through TranslationStore.ToItemId32 so lookups match the store's keys; any
        // other string returns null and the item is skipped.
        if (Guid.TryParse(raw, out var guid)) return TranslationStore.ToItemId32(guid);
        // JsonSerializer may emit GUIDs in "D" form (with hyphens). Normalize so they match
        // the 32-char hex item_id kept in TranslationStore.
        if (raw.Length == 32 && raw.All(Uri.IsHexDigit)) return raw.ToLowerInvariant();
        return null;
    }

    private static IEnumerable<string> GetAllActionTokens(IReadOnlyDictionary<string, string[]>? actions)
    {
        // Missing maps and null per-field lists count as empty.
        return actions is null ? [] : actions.Values.SelectMany(v => v ?? []);
    }

    /// <summary>
    /// Only Original and Language:xx name a stored language; every other token adds nothing.
    /// </summary>
    private static void AddLanguageAction(List<string> langs, string action)
    {
        if (action.Equals("Original", StringComparison.OrdinalIgnoreCase))
        {
            langs.Add("Original");
            return;
        }

        if (action.StartsWith("Language:", StringComparison.OrdinalIgnoreCase))
        {
            langs.Add(action["Language:".Length..]);
        }
    }

    /// <summary>
    /// Returns the one distinct trimmed non-blank value, compared case-insensitively; zero values
    /// or several different ones give empty.
    /// </summary>
    private static string SharedSingle(IEnumerable<string> values)
    {
        var distinct = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return distinct.Length == 1 ? distinct[0] : string.Empty;
    }

    /// <summary>
    /// Merges JSON string arrays into a distinct list sorted case-insensitively. Example: ["US",
    /// "jp"] and ["us"] give ["jp", "US"].
    /// </summary>
    private static string[] UnionJsonArrays(IEnumerable<string> arrays)
    {
        return arrays
            .SelectMany(CategoryRuleEvaluator.ParseJsonStringArray)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Labels match after trimming, case-sensitively, with null counting as empty.
    /// </summary>
    private static bool SameCategoryLabel(string? left, string? right)
        => string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.Ordinal);
}
