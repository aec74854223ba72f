using System.Reflection;
using System.Linq;
using System.Text.Json;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Models;
using Jellyfin.Plugin.WatchOrders.Native;
using Jellyfin.Plugin.WatchOrders.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.WatchOrders.Api;

[ApiController]
[Route("WatchOrders")]
public sealed class WatchOrdersController : ControllerBase
{
    private readonly WatchOrderStore _store;
    private readonly WatchOrderProjection _projection;
    private readonly NativeWatchOrderSyncService _nativeSync;
    private readonly IAuthorizationContext _authorizationContext;
    private readonly IUserManager _userManager;
    private readonly IUserDataManager _userDataManager;
    private readonly ILibraryManager _libraryManager;

    public WatchOrdersController(WatchOrderStore store, WatchOrderProjection projection, NativeWatchOrderSyncService nativeSync, IAuthorizationContext authorizationContext, IUserManager userManager, IUserDataManager userDataManager, ILibraryManager libraryManager)
    {
        _store = store;
        _projection = projection;
        _nativeSync = nativeSync;
        _authorizationContext = authorizationContext;
        _userManager = userManager;
        _userDataManager = userDataManager;
        _libraryManager = libraryManager;
    }

    [HttpGet("inject.js")]
    public IActionResult InjectJs()
    {
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jellyfin.Plugin.WatchOrders.inject.js");
        if (resource is null) return NotFound();
        using var reader = new StreamReader(resource);
        Response.Headers.CacheControl = "no-cache";
        return Content(reader.ReadToEnd(), "application/javascript");
    }

    [HttpGet("Items/Search")]
    public async Task<IActionResult> SearchItems([FromQuery] string query)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2) return Ok(Array.Empty<object>());
        var result = _libraryManager.GetItemList(new InternalItemsQuery(user)
        {
            Recursive = true,
            SearchTerm = query.Trim(),
            Limit = 30,
            IncludeItemTypes = [BaseItemKind.Movie, BaseItemKind.Series, BaseItemKind.Season, BaseItemKind.Episode, BaseItemKind.BoxSet]
        });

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

    [HttpGet("Native/FolderIds")]
    [HttpGet("Native/OrderedContainerIds")]
    public async Task<IActionResult> GetNativeFolderIds()
    {
        var user = await GetUser().ConfigureAwait(false);
        return user is null ? Unauthorized() : Ok(_nativeSync.GetFolderIds(user).Select(id => id.ToString("N")));
    }

    [HttpGet("Native/ChildOrder")]
    public async Task<IActionResult> GetNativeChildOrder([FromQuery] string parentId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        return TryId(parentId, out var id) ? Ok(_nativeSync.GetOrderedChildIds(user, id).Select(childId => childId.ToString("N"))) : BadRequest("A parentId is required.");
    }

    [HttpGet("Native/Progress")]
    public async Task<IActionResult> GetNativeProgress([FromQuery] string parentId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(parentId, out var id)) return BadRequest();

        var container = _libraryManager.GetItemById(id);
        if (container is not WatchOrderFolder and not WatchOrderEntryFolder) return Ok(Array.Empty<object>());

        var result = new List<object>();
        foreach (var childId in _nativeSync.GetOrderedChildIds(user, id))
        {
            if (_libraryManager.GetItemById(childId) is not WatchOrderEntryFolder entryFolder) continue;

            var playable = _nativeSync.GetEntryItems(entryFolder.EntryId, user)
                .SelectMany(item => item is Folder folder
                    ? folder.GetRecursiveChildren(user, new InternalItemsQuery(user)
                    {
                        Recursive = true,
                        IncludeItemTypes = [BaseItemKind.Episode, BaseItemKind.Movie]
                    }, out _)
                    : [item])
                .Where(item => item is not WatchOrderEntryFolder && item.IsVisible(user))
                .DistinctBy(item => item.Id)
                .ToArray();
            result.Add(new
            {
                entryId = childId.ToString("N"),
                total = playable.Length,
                played = playable.Count(item => _userDataManager.GetUserData(user, item)?.Played == true)
            });
        }

        return Ok(result);
    }

    [HttpGet("Sets")]
    public async Task<IActionResult> GetSets([FromQuery] bool includeHidden = false)
    {
        var user = await GetUser().ConfigureAwait(false);
        return user is null ? Unauthorized() : Ok(_store.GetSets(user.Id, includeHidden, false).Select(SetDto));
    }

    [HttpGet("Preferences")]
    public async Task<IActionResult> GetPreferences()
    {
        var user = await GetUser().ConfigureAwait(false);
        return user is null ? Unauthorized() : Ok(new { showMissingItems = _store.ShowMissingItems(user.Id), isAdmin = IsAdmin(user), userId = user.Id.ToString("N") });
    }

    [HttpPut("Preferences")]
    public async Task<IActionResult> SetPreferences([FromBody] WatchOrderBrowsingRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        _store.SetShowMissingItems(user.Id, request.ShowMissingItems);
        return NoContent();
    }

    [HttpGet("Sets/{setId}")]
    public async Task<IActionResult> GetSet(string setId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var id)) return BadRequest();
        var set = _store.GetSet(id, user.Id, true, true);
        return set is null ? NotFound() : Ok(SetDto(set));
    }

    [HttpPost("Sets")]
    public async Task<IActionResult> CreateSet([FromBody] WatchOrderSetWriteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return BadRequest(new { error = "A name is required." });
        if (!ArtworkSource.IsValid(request.ArtworkSource)) return BadRequest(new { error = "Artwork must be a Jellyfin item ID or an HTTPS image URL from image.tmdb.org or m.media-amazon.com." });
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        var name = Required(request.Name, "A set name is required.");
        var visibility = request.Visibility?.Equals("personal", StringComparison.OrdinalIgnoreCase) == true ? "personal" : "global";
        if (visibility == "global" && !IsAdmin(user)) return Forbid();
        var set = _store.CreateSet(name, Optional(request.Description), visibility, user.Id, Optional(request.ArtworkSource));
        _projection.QueueRefresh();
        return Created($"WatchOrders/Sets/{set.Id:N}", SetDto(set));
    }

    [HttpPut("Sets/{setId}")]
    public async Task<IActionResult> UpdateSet(string setId, [FromBody] WatchOrderSetWriteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return BadRequest(new { error = "A name is required." });
        if (!ArtworkSource.IsValid(request.ArtworkSource)) return BadRequest(new { error = "Artwork must be a Jellyfin item ID or an HTTPS image URL from image.tmdb.org or m.media-amazon.com." });
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var id)) return BadRequest();
        var existing = _store.GetSet(id, user.Id, true, true);
        if (existing is null) return NotFound();
        if (!CanEdit(existing, user)) return Forbid();
        var visibility = request.Visibility?.Equals("personal", StringComparison.OrdinalIgnoreCase) == true ? "personal" : "global";
        if (visibility == "global" && !IsAdmin(user)) return Forbid();
        if (!_store.UpdateSet(id, Required(request.Name, "A set name is required."), Optional(request.Description), Optional(request.ArtworkSource), visibility)) return NotFound();
        _projection.QueueRefresh();
        return NoContent();
    }

    [HttpDelete("Sets/{setId}")]
    public async Task<IActionResult> DeleteSet(string setId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var id)) return BadRequest();
        var existing = _store.GetSet(id, user.Id, true, true);
        if (existing is null) return NotFound();
        if (!CanEdit(existing, user)) return Forbid();
        _store.DeleteSet(id);
        _projection.QueueRefresh();
        return NoContent();
    }

    [HttpPost("Sets/Reorder")]
    public async Task<IActionResult> ReorderSets([FromBody] WatchOrderReorderRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        var existing = _store.GetSets(user.Id, false, true);
        if (!TryExactIds(request.Ids, existing.Select(set => set.Id), out var ids)) return BadRequest(new { error = "All visible set ids are required." });
        if (existing.Any(set => !CanEdit(set, user))) return Forbid();
        _store.ReorderSets(ids);
        _projection.QueueRefresh();
        return NoContent();
    }

    [HttpPost("Sets/{setId}/Hidden")]
    public async Task<IActionResult> SetHidden(string setId, [FromQuery] bool hidden)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var id) || _store.GetSet(id, user.Id, true, true) is null) return NotFound();
        _store.SetHidden(id, user.Id, hidden);
        _projection.QueueRefresh();
        return NoContent();
    }

    [HttpGet("Sets/{setId}/Orders")]
    public async Task<IActionResult> GetOrders(string setId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var id) || _store.GetSet(id, user.Id, true, true) is null) return NotFound();
        return Ok(_store.GetOrders(id).Select(OrderDto));
    }

    [HttpPost("Sets/{setId}/Orders")]
    public async Task<IActionResult> CreateOrder(string setId, [FromBody] WatchOrderOrderWriteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return BadRequest(new { error = "A name is required." });
        if (!ArtworkSource.IsValid(request.ArtworkSource)) return BadRequest(new { error = "Artwork must be a Jellyfin item ID or an HTTPS image URL from image.tmdb.org or m.media-amazon.com." });
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var id)) return BadRequest();
        var set = _store.GetSet(id, user.Id, true, true);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        var order = _store.CreateOrder(id, Required(request.Name, "An order name is required."), Optional(request.Description), Optional(request.ArtworkSource));
        _projection.QueueRefresh();
        return Created($"WatchOrders/Orders/{order.Id:N}", OrderDto(order));
    }

    [HttpPut("Orders/{orderId}")]
    public async Task<IActionResult> UpdateOrder(string orderId, [FromBody] WatchOrderOrderWriteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return BadRequest(new { error = "A name is required." });
        if (!ArtworkSource.IsValid(request.ArtworkSource)) return BadRequest(new { error = "Artwork must be a Jellyfin item ID or an HTTPS image URL from image.tmdb.org or m.media-amazon.com." });
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var set = GetEditableOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        if (!_store.UpdateOrder(id, Required(request.Name, "An order name is required."), Optional(request.Description), Optional(request.ArtworkSource))) return NotFound();
        _projection.QueueRefresh();
        return NoContent();
    }

    [HttpDelete("Orders/{orderId}")]
    public async Task<IActionResult> DeleteOrder(string orderId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var set = GetEditableOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        _store.DeleteOrder(id);
        _projection.QueueRefresh();
        return NoContent();
    }

    [HttpPost("Orders/{orderId}/Clone")]
    public async Task<IActionResult> CloneOrder(string orderId, [FromBody] WatchOrderOrderWriteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return BadRequest(new { error = "A name is required." });
        if (!ArtworkSource.IsValid(request.ArtworkSource)) return BadRequest(new { error = "Artwork must be a Jellyfin item ID or an HTTPS image URL from image.tmdb.org or m.media-amazon.com." });
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var set = GetEditableOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        var clone = _store.CloneOrder(id, Required(request.Name, "A cloned order needs a name."));
        _projection.QueueRefresh();
        return Created($"WatchOrders/Orders/{clone.Id:N}", OrderDto(clone));
    }

    [HttpPost("Sets/{setId}/Orders/Reorder")]
    public async Task<IActionResult> ReorderOrders(string setId, [FromBody] WatchOrderReorderRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var id)) return BadRequest();
        var set = _store.GetSet(id, user.Id, true, true);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        if (!TryExactIds(request.Ids, _store.GetOrders(id).Select(order => order.Id), out var ids)) return BadRequest();
        _store.ReorderOrders(id, ids);
        _projection.QueueRefresh();
        return NoContent();
    }

    [HttpGet("Orders/{orderId}/Entries")]
    public async Task<IActionResult> GetEntries(string orderId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var order = _store.GetOrder(id);
        if (order is null || _store.GetSet(order.SetId, user.Id, true, true) is null) return NotFound();
        return Ok(_store.GetEntries(id).Select(EntryDto));
    }

    [HttpPost("Orders/{orderId}/Entries")]
    public async Task<IActionResult> CreateEntry(string orderId, [FromBody] WatchOrderEntryCreateRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var set = GetEditableOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        if (!TryNullableId(request.ParentEntryId, out var parent) || !TryNullableId(request.BeforeEntryId, out var before)) return BadRequest();
        try
        {
            var entries = _store.GetEntries(id).Where(entry => entry.ParentEntryId == parent).ToArray();
            var index = before is null ? entries.Length : Array.FindIndex(entries, entry => entry.Id == before.Value);
            if (index < 0) return BadRequest(new { error = "The insert target is not at the selected level." });
            var entry = _store.CreateEntry(id, parent, index, WatchOrderEntryDefinition.Create(id, EnrichReference(request.Entry, user)));
            _projection.QueueRefresh();
            return Created($"WatchOrders/Entries/{entry.Id:N}", EntryDto(entry));
        }
        catch (ArgumentException error)
        {
            return BadRequest(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            return BadRequest(new { error = error.Message });
        }
    }

    [HttpPut("Entries/{entryId}")]
    public async Task<IActionResult> UpdateEntry(string entryId, [FromBody] WatchOrderEntryWriteRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(entryId, out var id)) return BadRequest();
        var existing = _store.GetEntry(id);
        if (existing is null) return NotFound();
        var set = GetEditableOrderSet(existing.OrderId, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        try
        {
            var entry = WatchOrderEntryDefinition.Create(existing.OrderId, EnrichReference(request, user)) with
            {
                Id = existing.Id,
                ParentEntryId = existing.ParentEntryId,
                SortIndex = existing.SortIndex,
                CreatedUtc = existing.CreatedUtc
            };
            _store.UpdateEntry(id, entry);
            _projection.QueueRefresh();
            return NoContent();
        }
        catch (ArgumentException error)
        {
            return BadRequest(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            return BadRequest(new { error = error.Message });
        }
    }

    [HttpDelete("Entries/{entryId}")]
    public async Task<IActionResult> DeleteEntry(string entryId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(entryId, out var id)) return BadRequest();
        var existing = _store.GetEntry(id);
        if (existing is null) return NotFound();
        var set = GetEditableOrderSet(existing.OrderId, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        _store.DeleteEntry(id);
        _projection.QueueRefresh();
        return NoContent();
    }

    [HttpPost("Orders/{orderId}/Entries/Reorder")]
    public async Task<IActionResult> ReorderEntries(string orderId, [FromBody] WatchOrderEntryMoveRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id) || !TryNullableId(request.ParentEntryId, out var parent)) return BadRequest();
        if (!TryExactIds(request.EntryIds, _store.GetEntries(id).Where(entry => entry.ParentEntryId == parent).Select(entry => entry.Id), out var entryIds)) return BadRequest();
        var set = GetEditableOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        try
        {
            _store.ReorderEntries(id, parent, entryIds);
            _projection.QueueRefresh();
            return NoContent();
        }
        catch (InvalidOperationException error)
        {
            return BadRequest(new { error = error.Message });
        }
    }

    private async Task<User?> GetUser()
    {
        var information = await _authorizationContext.GetAuthorizationInfo(HttpContext).ConfigureAwait(false);
        return information?.IsAuthenticated == true ? information.User ?? (information.UserId == Guid.Empty ? null : _userManager.GetUserById(information.UserId)) : null;
    }


    private WatchOrderEntryWriteRequest EnrichReference(WatchOrderEntryWriteRequest request, User user)
    {
        if (request.Type == "season") return request;
        if (string.IsNullOrWhiteSpace(request.JellyfinItemId)) return request;
        if (!TryId(request.JellyfinItemId, out var itemId)) throw new ArgumentException("Invalid Jellyfin item ID.");
        var item = _libraryManager.GetItemById(itemId);
        if (item is null) return request;
        if (!item.IsVisible(user)) throw new ArgumentException("This item is not available to you.");
        var expected = request.Type switch { "movie" => BaseItemKind.Movie, "episode" => BaseItemKind.Episode, "season" => BaseItemKind.Season, "show" => BaseItemKind.Series, "collection" => BaseItemKind.BoxSet, _ => BaseItemKind.Folder };
        if (item.GetBaseItemKind() != expected) throw new ArgumentException("The selected library item does not match the entry type.");
        var episode = item as Episode;
        var season = item as Season;
        var series = episode is not null ? _libraryManager.GetItemById(episode.SeriesId) : season is not null ? _libraryManager.GetItemById(season.SeriesId) : null;
        return request with
        {
            DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? item.Name : request.DisplayName,
            TmdbId = string.IsNullOrWhiteSpace(request.TmdbId) ? item.ProviderIds?.GetValueOrDefault("Tmdb") ?? string.Empty : request.TmdbId,
            ImdbId = string.IsNullOrWhiteSpace(request.ImdbId) ? item.ProviderIds?.GetValueOrDefault("Imdb") ?? string.Empty : request.ImdbId,
            SeriesTmdbId = series?.ProviderIds?.GetValueOrDefault("Tmdb") ?? request.SeriesTmdbId,
            SeriesImdbId = series?.ProviderIds?.GetValueOrDefault("Imdb") ?? request.SeriesImdbId,
            SeasonNumber = item is Episode ? item.ParentIndexNumber : item is Season ? item.IndexNumber : request.SeasonNumber,
            EpisodeNumber = item is Episode ? item.IndexNumber : request.EpisodeNumber
        };
    }

    [HttpPut("Orders/{orderId}/Entries")]
    public async Task<IActionResult> ReplaceEntries(string orderId, [FromBody] IReadOnlyList<WatchOrderEntryImportRequest> request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var set = GetEditableOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        try
        {
            var entries = request.Select(row =>
            {
                if (!TryId(row.Id, out var rowId) || !TryNullableId(row.ParentEntryId, out var parent)) throw new ArgumentException("Invalid entry identity.");
                return WatchOrderEntryDefinition.Create(id, EnrichReference(row.Entry, user)) with { Id = rowId, ParentEntryId = parent };
            }).ToArray();
            _store.ReplaceEntries(id, entries);
            _projection.QueueRefresh();
            return NoContent();
        }
        catch (ArgumentException error)
        {
            return BadRequest(new { error = error.Message });
        }
    }

    private WatchOrderSetRecord? GetEditableOrderSet(Guid orderId, User user)
    {
        var order = _store.GetOrder(orderId);
        return order is null ? null : _store.GetSet(order.SetId, user.Id, true, true);
    }

    private static bool CanEdit(WatchOrderSetRecord set, User user)
    {
        if (IsAdmin(user)) return true;
        return set.Visibility == "personal" && set.OwnerUserId == user.Id;
    }

    private static bool IsAdmin(User user)
    {
        return user.Permissions.Any(permission => permission.Kind == Jellyfin.Database.Implementations.Enums.PermissionKind.IsAdministrator && permission.Value);
    }

    private static object SetDto(WatchOrderSetRecord set)
    {
        return new { id = set.Id.ToString("N"), name = set.Name, description = set.Description, visibility = set.Visibility, ownerUserId = set.OwnerUserId?.ToString("N"), enabled = set.Enabled, hidden = set.IsHiddenForUser, sortIndex = set.SortIndex, artworkSource = set.ArtworkSource };
    }

    private static object OrderDto(WatchOrderRecord order)
    {
        return new { id = order.Id.ToString("N"), setId = order.SetId.ToString("N"), name = order.Name, description = order.Description, sortIndex = order.SortIndex, artworkSource = order.ArtworkSource };
    }

    private static object EntryDto(WatchOrderEntryRecord entry)
    {
        return new
        {
            id = entry.Id.ToString("N"),
            orderId = entry.OrderId.ToString("N"),
            parentEntryId = entry.ParentEntryId?.ToString("N"),
            sortIndex = entry.SortIndex,
            type = entry.Type,
            displayName = entry.DisplayName,
            jellyfinItemId = entry.JellyfinItemId?.ToString("N"),
            tmdbId = entry.TmdbId,
            imdbId = entry.ImdbId,
            seriesTmdbId = entry.SeriesTmdbId,
            seriesImdbId = entry.SeriesImdbId,
            seasonNumber = entry.SeasonNumber,
            episodeNumber = entry.EpisodeNumber,
            selection = WatchOrderEntryDefinition.SelectionForDisplay(entry),
            collectionOrder = entry.CollectionOrder,
            seasons = entry.Type == "season" ? SeasonSelection.FromJson(entry.SelectionJson).Seasons.Select(source => new { tmdbId = source.TmdbId, imdbId = source.ImdbId, seasonNumber = source.SeasonNumber, alias = source.Alias }).ToArray() : Array.Empty<object>()
        };
    }

    private static string Required(string value, string message)
    {
        return string.IsNullOrWhiteSpace(value) ? throw new ArgumentException(message) : value.Trim();
    }

    private static string Optional(string value)
    {
        return value?.Trim() ?? string.Empty;
    }

    private static bool TryId(string value, out Guid id)
    {
        return Guid.TryParse(value, out id);
    }

    private static bool TryNullableId(string value, out Guid? id)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            id = null;
            return true;
        }
        var parsed = Guid.TryParse(value, out var guid);
        id = parsed ? guid : null;
        return parsed;
    }

    private static bool TryExactIds(IReadOnlyList<string> values, IEnumerable<Guid> expected, out List<Guid> ids)
    {
        ids = [];
        foreach (var value in values)
        {
            if (!TryId(value, out var id)) return false;
            ids.Add(id);
        }
        var expectedIds = expected.ToArray();
        return ids.Distinct().Count() == ids.Count && ids.Order().SequenceEqual(expectedIds.Order());
    }
}
