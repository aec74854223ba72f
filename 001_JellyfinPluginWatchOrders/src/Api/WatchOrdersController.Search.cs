/*
 * Searches the library for the signed-in user and returns at most 30 matching movies, series,
 * seasons, episodes and box sets. Each match is flattened into an object holding its id, name,
 * kind, TMDB and IMDb ids and its numbering.
 */
using System.Linq;
using Jellyfin.Data.Enums;
using MediaBrowser.Controller.Entities;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.WatchOrders.Api;

public sealed partial class WatchOrdersController
{
    [HttpGet("Items/Search")]
    public async Task<IActionResult> SearchItems([FromQuery] string query)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        // A query that is blank or shorter than two characters after trimming returns an empty
        // array before the library is queried.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2) return Ok(Array.Empty<object>());
        var result = _libraryManager.GetItemList(new InternalItemsQuery(user)
        {
            Recursive = true,
            SearchTerm = query.Trim(),
            Limit = 30,
            IncludeItemTypes = [BaseItemKind.Movie, BaseItemKind.Series, BaseItemKind.Season, BaseItemKind.Episode, BaseItemKind.BoxSet]
        });

        // An episode reports its ParentIndexNumber as seasonNumber and its own IndexNumber as
        // episodeNumber. Every other kind reports its own IndexNumber as seasonNumber, so a season
        // gives its own number there.
        return Ok(result
            .Select(item => new
            {
                id = item.Id.ToString("N"),
                name = item.Name ?? string.Empty,
                type = item.GetBaseItemKind().ToString(),
                tmdbId = item.ProviderIds?.GetValueOrDefault("Tmdb") ?? string.Empty,
                imdbId = item.ProviderIds?.GetValueOrDefault("Imdb") ?? string.Empty,
                seasonNumber = item.GetBaseItemKind() == BaseItemKind.Episode ? item.ParentIndexNumber : item.IndexNumber,
                episodeNumber = item.GetBaseItemKind() == BaseItemKind.Episode ? item.IndexNumber : null
            }));
    }
}
