// Stands in for TMDB (api.themoviedb.org, image.tmdb.org) and fanart.tv (webservice.fanart.tv,
// assets.fanart.tv): answers the routes the Multilang clients call, computed per request from the
// files in <data>/providers/ (format in the README). ProviderRedirectHandler sends the clients here.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace JellyfinHost.Providers;

public static class ProviderReplacement
{
    private static readonly string[] ImageLists = ["posters", "logos", "backdrops"];
    private static readonly string[] Computed = ["texts", "posters", "logos", "backdrops", "fanart", "seasons", "episodes", "genre_ids"];
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void MapProviderReplacement(this WebApplication app, string dataDir)
    {
        var root = Path.Combine(Path.GetFullPath(dataDir), "providers");
        app.MapGet("/stub/tmdb/3/{**path}", (string path, HttpRequest request) => Tmdb(root, path, request));
        app.MapGet("/stub/fanart/v3/movies/{id}", (string id, HttpRequest request) => Fanart(root, id, request));
        app.MapGet("/stub/tmdbimg/t/p/{size}/{file}", (string file) => Image(root, file));
        app.MapGet("/stub/fanartimg/fanart/movies/{id}/{type}/{file}", (string file) => Image(root, file));
    }

    private static IResult Tmdb(string root, string path, HttpRequest request)
    {
        // Only the api_key query parameter is checked; TMDB also accepts a bearer token in the
        // Authorization header.
        if ((string?)request.Query["api_key"] != Key(root, "tmdb"))
        {
            return Results.Json(new { status_code = 7, status_message = "Invalid API key: You must be granted a valid key.", success = false }, statusCode: 401);
        }

        var parts = path.Trim('/').Split('/');
        if (parts is ["configuration"])
        {
            // TMDB's configuration answer holds more fields and several poster sizes; here there
            // is only secure_base_url and the single size "original".
            return Results.Json(new { images = new { secure_base_url = "https://image.tmdb.org/t/p/", poster_sizes = new[] { "original" } } });
        }

        var images = parts[^1] == "images";
        parts = images ? parts[..^1] : parts;
        // movie/{id}, collection/{id}, tv/{id}, tv/{id}/season/{n}, tv/{id}/season/{n}/episode/{e}
        var node = parts.Length is 2 or 4 or 6 ? Load(root, "tmdb", parts[0], parts[1]) : null;
        for (var i = 2; node is not null && i < parts.Length; i += 2)
        {
            node = node[parts[i] + "s"]?[parts[i + 1]];
        }

        if (node is not JsonObject item)
        {
            return Results.Json(new { status_code = 34, status_message = "The resource you requested could not be found.", success = false }, statusCode: 404);
        }

        // append_to_response is ignored here, whereas TMDB would embed the named sub-answers in
        // the details.
        return Results.Json(images ? Images(item, request) : Details(root, item, request.Query["language"].FirstOrDefault() ?? "en-US"));
    }

    // The item's fields, the translation of the requested language over them (the original title
    // when there is none, as TMDB answers) and the genres named in that language.
    private static JsonObject Details(string root, JsonObject item, string language)
    {
        var answer = new JsonObject();
        foreach (var (name, value) in item.Where(p => !Computed.Contains(p.Key)).Concat(Pick(item["texts"], language) as JsonObject ?? []))
        {
            answer[name] = value?.DeepClone();
        }

        foreach (var field in new[] { "title", "name" })
        {
            if (answer[field] is null && answer["original_" + field] is { } original)
            {
                answer[field] = original.DeepClone();
            }
        }

        if (item["genre_ids"] is JsonArray ids)
        {
            var names = Load(root, "tmdb", "genres");
            answer["genres"] = new JsonArray([.. ids.Select(id => new JsonObject { ["id"] = id!.DeepClone(), ["name"] = (Pick(names?[id.ToString()], language) ?? names?[id.ToString()]?["en"])?.DeepClone() })]);
        }

        return answer;
    }

    // As TMDB: with no language and no include_image_language every image, else those whose
    // language is the requested one or listed ("null" = images without a language).
    private static JsonObject Images(JsonObject item, HttpRequest request)
    {
        var wanted = request.Query["include_image_language"].ToString().Split(',')
            .Append(request.Query["language"].ToString().Split('-')[0]).Where(l => l.Length > 0).ToHashSet();
        var answer = new JsonObject();
        foreach (var list in ImageLists)
        {
            // Each image carries only file_path and iso_639_1, without the width, height, aspect
            // ratio and vote fields TMDB returns.
            answer[list] = new JsonArray([.. (item[list] as JsonArray ?? []).Where(i => wanted.Count == 0 || wanted.Contains((string?)i!["lang"] ?? "null"))
                .Select(i => new JsonObject { ["file_path"] = "/" + i!["file"], ["iso_639_1"] = i["lang"]?.DeepClone() })]);
        }

        return answer;
    }

    private static IResult Fanart(string root, string id, HttpRequest request)
    {
        if ((string?)request.Query["api_key"] != Key(root, "fanart"))
        {
            return Results.Json(new { status = "error", error_message = "Invalid API key" }, statusCode: 401);
        }

        if (Load(root, "tmdb", "movie", id) is not JsonObject movie)
        {
            return Results.Json(new { status = "error", error_message = "Not found" }, statusCode: 404);
        }

        var answer = new JsonObject { ["name"] = movie["original_title"]?.DeepClone(), ["tmdb_id"] = id };
        foreach (var (type, images) in movie["fanart"] as JsonObject ?? [])
        {
            answer[type] = new JsonArray([.. (images as JsonArray ?? []).Select((i, n) => new JsonObject
            {
                ["id"] = (n + 1).ToString(), ["url"] = $"https://assets.fanart.tv/fanart/movies/{id}/{type}/{i!["file"]}",
                ["lang"] = i["lang"]?.DeepClone() ?? "00", ["likes"] = i["likes"]?.ToString() ?? "0",
            })]);
        }

        return Results.Json(answer);
    }

    private static IResult Image(string root, string file)
    {
        var path = Path.Combine(root, "images", Path.GetFileName(file));
        return File.Exists(path) && ContentTypes.TryGetContentType(path, out var type) ? Results.File(path, type) : Results.NotFound();
    }

    private static string Key(string root, string provider) => (string?)Load(root, "keys")?[provider] ?? "";

    private static JsonNode? Pick(JsonNode? byLanguage, string language) => byLanguage?[language] ?? byLanguage?[language.Split('-')[0]];

    private static JsonNode? Load(string root, params string[] parts)
    {
        var path = Path.Combine([root, .. parts]) + ".json";
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
    }
}
