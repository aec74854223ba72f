/*
 * Serves the plugin's HTTP API under the WatchOrders route: an embedded client script, read-only
 * views of the server's native folders and viewing progress, and create, read, update, delete and
 * reorder operations for sets, the orders inside them and the nested entries inside orders. Every
 * endpoint first resolves the caller through GetUser and answers 401 when that yields null. Write
 * paths look up the target set with the caller's id, so a set the caller cannot see is reported as
 * missing, then apply CanEdit, then change the store. After every successful change they call
 * QueueSynchronization so the native folders follow the store. Entry writes pass through
 * EnrichReference to fill catalogue ids from the linked library item, and reorder requests must
 * list exactly the current ids, which TryExactIds checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using Jellyfin.Plugin.WatchOrders.Data;
using Jellyfin.Plugin.WatchOrders.Models;
using Jellyfin.Plugin.WatchOrders.Native;
using Jellyfin.Plugin.WatchOrders.Services;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Library;
using Jellyfin.Data.Enums;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;

namespace Jellyfin.Plugin.WatchOrders.Api;

/// <summary>
/// ASP.NET Core builds a new controller for each request, so the only state shared between calls
/// lives in the injected services below.
/// </summary>
[ApiController]
[Route("WatchOrders")]
public sealed partial class WatchOrdersController : ControllerBase
{
    /// <summary>
    /// Persisted sets, orders, entries, per-user hidden flags and preferences; every read and every
    /// write here goes through it.
    /// </summary>
    private readonly WatchOrderStore _store;
    /// <summary>
    /// Mirrors the store into server folders; each write endpoint queues a synchronization only
    /// after its store call has succeeded.
    /// </summary>
    private readonly NativeWatchOrderSyncService _nativeSync;
    private readonly WatchOrderProgressService _progress;
    /// <summary>
    /// The authorization context and user manager are used only by GetUser; the library manager is
    /// used only by EnrichReference and SearchItems (WatchOrdersController.Search.cs).
    /// </summary>
    private readonly IAuthorizationContext _authorizationContext;
    private readonly IUserManager _userManager;
    private readonly ILibraryManager _libraryManager;

    public WatchOrdersController(WatchOrderStore store, NativeWatchOrderSyncService nativeSync, WatchOrderProgressService progress, IAuthorizationContext authorizationContext, IUserManager userManager, ILibraryManager libraryManager)
    {
        _store = store;
        _nativeSync = nativeSync;
        _progress = progress;
        _authorizationContext = authorizationContext;
        _userManager = userManager;
        _libraryManager = libraryManager;
    }

    [HttpGet("inject.js")]
    public IActionResult InjectJs()
    {
        // The manifest name must match the embedded resource name exactly, including the default
        // namespace, or the endpoint returns 404.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jellyfin.Plugin.WatchOrders.inject.js");
        if (stream is null) return NotFound();
        using var reader = new StreamReader(stream);
        // no-cache makes clients revalidate the script on every load instead of reusing a stored
        // copy.
        Response.Headers.CacheControl = "no-cache";
        return Content(reader.ReadToEnd(), "application/javascript");
    }

    [HttpGet("Native/FolderIds")]
    [HttpGet("Native/OrderedContainerIds")]
    public async Task<IActionResult> GetNativeFolderIds()
    {
        var user = await GetUser().ConfigureAwait(false);
        return user is null
            ? Unauthorized()
            : Ok(_nativeSync.GetFolderIds(user).Select(id => id.ToString("N")));
    }

    [HttpGet("Native/ChildOrder")]
    public async Task<IActionResult> GetNativeChildOrder([FromQuery] string parentId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null)
        {
            return Unauthorized();
        }

        // Guid.TryParse accepts both hyphenated and "N" forms; an empty or malformed parentId
        // gives 400 with a message.
        return TryId(parentId, out var id)
            ? Ok(_nativeSync.GetOrderedChildIds(user, id).Select(childId => childId.ToString("N")))
            : BadRequest("A parentId is required.");
    }

    [HttpGet("Native/Progress")]
    public async Task<IActionResult> GetNativeProgress([FromQuery] string parentId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null)
        {
            return Unauthorized();
        }

        if (!TryId(parentId, out var id))
        {
            return BadRequest();
        }

        var view = _progress.GetProgress(id, user);
        // Each field is copied into a camelCase anonymous object, so this controller, not the
        // service types, fixes the JSON shape.
        return Ok(new
        {
            canReset = view.CanReset,
            name = view.Name,
            lastResetUtc = view.LastResetUtc,
            items = view.Items.Select(item => new
            {
                itemId = item.ItemId,
                name = item.Name,
                isFolder = item.IsFolder,
                canReset = item.CanReset,
                totalCount = item.TotalCount,
                watchedCount = item.WatchedCount,
                lastResetUtc = item.LastResetUtc
            })
        });
    }

    [HttpPost("Native/Progress/Reset")]
    public async Task<IActionResult> ResetNativeProgress([FromBody] WatchOrderProgressResetRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null)
        {
            return Unauthorized();
        }

        // ParentId must parse, while a blank ItemId becomes null and is accepted; a malformed
        // ItemId fails the whole condition. Reset returns a nullable value: null maps to 404,
        // otherwise the value is sent back as resetUtc. Example: ItemId "" gives item = null and
        // Reset is called; ItemId "abc" gives 400.
        return TryId(request.ParentId, out var parent) && TryNullableId(request.ItemId, out var item)
            ? _progress.Reset(parent, item, user) is { } reset
                ? Ok(new { resetUtc = reset })
                : NotFound()
            : BadRequest("Valid parentId and optional itemId values are required.");
    }

    [HttpPost("Native/Progress/Clear")]
    public async Task<IActionResult> ClearNativeProgress([FromBody] WatchOrderProgressResetRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null)
        {
            return Unauthorized();
        }

        // Uses the same id rules as Reset, but Clear reports only success or failure, mapped to
        // 204 or 404.
        return TryId(request.ParentId, out var parent) && TryNullableId(request.ItemId, out var item)
            ? _progress.Clear(parent, item, user) ? NoContent() : NotFound()
            : BadRequest("Valid parentId and optional itemId values are required.");
    }

    [HttpGet("Sets")]
    public async Task<IActionResult> GetSets([FromQuery] bool includeHidden = false)
    {
        var user = await GetUser().ConfigureAwait(false);
        // includeHidden comes from the query string and the third argument is false; ReorderSets
        // passes the opposite pair, false and true.
        return user is null ? Unauthorized() : Ok(_store.GetSets(user.Id, includeHidden, false).Select(SetDto));
    }

    [HttpGet("Preferences")]
    public async Task<IActionResult> GetPreferences()
    {
        var user = await GetUser().ConfigureAwait(false);
        return user is null
            ? Unauthorized()
            : Ok(new { showMissingItems = _store.ShowMissingItems(user.Id), isAdmin = IsAdmin(user), userId = user.Id.ToString("N") });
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
        // This call is the visibility check used throughout the controller: null means the set
        // either does not exist or is not visible to the caller, and both give 404.
        var set = _store.GetSet(id, user.Id, true, true);
        return set is null ? NotFound() : Ok(SetDto(set));
    }

    [HttpPost("Sets")]
    public async Task<IActionResult> CreateSet([FromBody] WatchOrderSetWriteRequest request)
    {
        // Body validation runs before authentication, so a blank name or a rejected artwork source
        // gives 400 even without a signed-in user.
        if (string.IsNullOrWhiteSpace(request.Name)) return BadRequest(new { error = "A name is required." });
        if (!ArtworkSource.IsValid(request.ArtworkSource)) return BadRequest(new { error = "Artwork must be a Jellyfin item ID or an HTTPS image URL from image.tmdb.org or m.media-amazon.com." });
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        // Only "personal", compared case-insensitively, yields a personal set; null, empty or any
        // other value becomes global. Example: "Personal" becomes personal, while "private"
        // becomes global and so needs an administrator.
        var visibility = request.Visibility?.Equals("personal", StringComparison.OrdinalIgnoreCase) == true ? "personal" : "global";
        if (visibility == "global" && !IsAdmin(user)) return Forbid();
        // The name is trimmed, Optional turns a null or blank description or artwork into an empty
        // string, and the caller is recorded as owner whatever the visibility.
        var set = _store.CreateSet(request.Name.Trim(), Optional(request.Description), visibility, user.Id, Optional(request.ArtworkSource));
        _nativeSync.QueueSynchronization();
        // The Location value is a relative path carrying the new id in "N" form.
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
        // Checks run in this order: existence, then edit rights on the current set, then the
        // requested visibility. A non-admin owner therefore gets 403 when trying to turn a
        // personal set into a global one.
        if (!CanEdit(existing, user)) return Forbid();
        var visibility = request.Visibility?.Equals("personal", StringComparison.OrdinalIgnoreCase) == true ? "personal" : "global";
        if (visibility == "global" && !IsAdmin(user)) return Forbid();
        // A false result, meaning the set is gone by the time of the write, is reported as 404.
        if (!_store.UpdateSet(id, request.Name.Trim(), Optional(request.Description), Optional(request.ArtworkSource), visibility)) return NotFound();
        _nativeSync.QueueSynchronization();
        return NoContent();
    }

    [HttpDelete("Sets/{setId}")]
    public async Task<IActionResult> DeleteSet(string setId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var id)) return BadRequest();
        var set = _store.GetSet(id, user.Id, true, true);
        if (set is null) return NotFound();
        // Only admins, or the owner of a personal set, get past CanEdit to delete.
        if (!CanEdit(set, user)) return Forbid();
        _store.DeleteSet(id);
        _nativeSync.QueueSynchronization();
        return NoContent();
    }

    [HttpPost("Sets/Reorder")]
    public async Task<IActionResult> ReorderSets([FromBody] WatchOrderReorderRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        // The caller must send every set visible to them, each exactly once, in the new order.
        var visible = _store.GetSets(user.Id, false, true);
        if (!TryExactIds(request.Ids, visible.Select(set => set.Id), out var ids)) return BadRequest(new { error = "All visible set ids are required." });
        // If any visible set is not editable, the whole request is refused. A non-admin can
        // therefore reorder only when every set they see is a personal set they own.
        if (visible.Any(set => !CanEdit(set, user))) return Forbid();
        _store.ReorderSets(ids);
        _nativeSync.QueueSynchronization();
        return NoContent();
    }

    [HttpPost("Sets/{setId}/Hidden")]
    public async Task<IActionResult> SetHidden(string setId, [FromQuery] bool hidden)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        // Only visibility is required, not CanEdit, so any user who can see a set may hide it for
        // themselves. The flag is stored against the user's id, and a malformed id gives 404 here,
        // not 400.
        if (!TryId(setId, out var id) || _store.GetSet(id, user.Id, true, true) is null) return NotFound();
        _store.SetHidden(id, user.Id, hidden);
        _nativeSync.QueueSynchronization();
        return NoContent();
    }

    [HttpGet("Sets/{setId}/Orders")]
    public async Task<IActionResult> GetOrders(string setId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var id) || _store.GetSet(id, user.Id, true, true) is null) return NotFound();
        // Reading orders needs only that the parent set is visible.
        return Ok(_store.GetOrders(id).Select(OrderDto));
    }

    [HttpPost("Sets/{setId}/Orders")]
    public async Task<IActionResult> CreateOrder(string setId, [FromBody] WatchOrderOrderWriteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return BadRequest(new { error = "A name is required." });
        if (!ArtworkSource.IsValid(request.ArtworkSource)) return BadRequest(new { error = "Artwork must be a Jellyfin item ID or an HTTPS image URL from image.tmdb.org or m.media-amazon.com." });
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(setId, out var setIdValue)) return BadRequest();
        var set = _store.GetSet(setIdValue, user.Id, true, true);
        // Access to an order is decided entirely by the set that contains it.
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        var order = _store.CreateOrder(setIdValue, request.Name.Trim(), Optional(request.Description), Optional(request.ArtworkSource));
        _nativeSync.QueueSynchronization();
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
        // GetOrderSet only resolves the owning set and checks visibility, so CanEdit is still
        // needed after it.
        var set = GetOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        if (!_store.UpdateOrder(id, request.Name.Trim(), Optional(request.Description), Optional(request.ArtworkSource))) return NotFound();
        _nativeSync.QueueSynchronization();
        return NoContent();
    }

    [HttpDelete("Orders/{orderId}")]
    public async Task<IActionResult> DeleteOrder(string orderId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var set = GetOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        _store.DeleteOrder(id);
        _nativeSync.QueueSynchronization();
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
        var set = GetOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        // Only the trimmed name is passed on; the request's other fields are validated but not
        // used by this call.
        var clone = _store.CloneOrder(id, request.Name.Trim());
        _nativeSync.QueueSynchronization();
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
        // The ids must be an exact permutation of the set's current orders, with none missing,
        // none added and no duplicates.
        if (!TryExactIds(request.Ids, _store.GetOrders(id).Select(order => order.Id), out var ids)) return BadRequest();
        _store.ReorderOrders(id, ids);
        _nativeSync.QueueSynchronization();
        return NoContent();
    }

    [HttpGet("Orders/{orderId}/Entries")]
    public async Task<IActionResult> GetEntries(string orderId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var order = _store.GetOrder(id);
        // Any caller who can see the owning set may read its entries.
        if (order is null || _store.GetSet(order.SetId, user.Id, true, true) is null) return NotFound();
        // Returns every entry of the order as one flat list, nested ones included; ParentEntryId
        // tells the levels apart.
        return Ok(_store.GetEntries(id).Select(EntryDto));
    }

    [HttpPost("Orders/{orderId}/Entries")]
    public async Task<IActionResult> CreateEntry(string orderId, [FromBody] WatchOrderEntryCreateRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var set = GetOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        // A blank parent means top level and a blank before means append; either value, if given,
        // must parse.
        if (!TryNullableId(request.ParentEntryId, out var parent) || !TryNullableId(request.BeforeEntryId, out var before)) return BadRequest();
        try
        {
            // Nullable.Equals treats two nulls as equal, so a null parent selects the top-level
            // entries. Siblings keep the order in which the store returns them.
            var siblings = _store.GetEntries(id).Where(entry => Nullable.Equals(entry.ParentEntryId, parent)).ToArray();
            // Example: siblings [A, B, C] with before = B gives insertAt 1; with no before it
            // gives 3, the end. A before id from another level gives -1 and so 400.
            var insertAt = before.HasValue ? Array.FindIndex(siblings, entry => entry.Id == before.Value) : siblings.Length;
            if (insertAt < 0) return BadRequest(new { error = "The insert target is not at the selected level." });
            // EnrichReference and WatchOrderEntryDefinition.Create may throw either exception type
            // below, which becomes 400 carrying the exception message.
            var entry = _store.CreateEntry(id, parent, insertAt, WatchOrderEntryDefinition.Create(id, EnrichReference(request.Entry, user)));
            _nativeSync.QueueSynchronization();
            return Created($"WatchOrders/Entries/{entry.Id:N}", EntryDto(entry));
        }
        catch (ArgumentException ex) { return BadRequest(new { error = ex.Message }); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpPut("Entries/{entryId}")]
    public async Task<IActionResult> UpdateEntry(string entryId, [FromBody] WatchOrderEntryWriteRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(entryId, out var id)) return BadRequest();
        var existing = _store.GetEntry(id);
        if (existing is null) return NotFound();
        var set = GetOrderSet(existing.OrderId, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        try
        {
            // The definition is rebuilt from the request, then identity, parent, position and
            // creation time are copied back from the stored entry. An update therefore never moves
            // or re-parents an entry; moving goes through ReorderEntries.
            var entry = WatchOrderEntryDefinition.Create(existing.OrderId, EnrichReference(request, user)) with
            {
                Id = existing.Id,
                ParentEntryId = existing.ParentEntryId,
                SortIndex = existing.SortIndex,
                CreatedUtc = existing.CreatedUtc
            };
            _store.UpdateEntry(id, entry);
            _nativeSync.QueueSynchronization();
            return NoContent();
        }
        catch (ArgumentException ex) { return BadRequest(new { error = ex.Message }); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpDelete("Entries/{entryId}")]
    public async Task<IActionResult> DeleteEntry(string entryId)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(entryId, out var id)) return BadRequest();
        var existing = _store.GetEntry(id);
        if (existing is null) return NotFound();
        var set = GetOrderSet(existing.OrderId, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        // The store call receives only the entry id; any effect on child entries is left to the
        // store.
        _store.DeleteEntry(id);
        _nativeSync.QueueSynchronization();
        return NoContent();
    }

    [HttpPost("Orders/{orderId}/Entries/Reorder")]
    public async Task<IActionResult> ReorderEntries(string orderId, [FromBody] WatchOrderEntryMoveRequest request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        // A blank ParentEntryId selects the top level. EntryIds must be exactly the current
        // children of that parent, in the new order. The store read and this validation happen
        // before any permission check.
        if (!TryId(orderId, out var id) || !TryNullableId(request.ParentEntryId, out var parent) || !TryExactIds(
            request.EntryIds,
            _store.GetEntries(id).Where(entry => Nullable.Equals(entry.ParentEntryId, parent)).Select(entry => entry.Id),
            out var entryIds)) return BadRequest();
        var set = GetOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        try
        {
            // InvalidOperationException raised by the store becomes 400 with its message.
            _store.ReorderEntries(id, parent, entryIds);
            _nativeSync.QueueSynchronization();
            return NoContent();
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    /// <summary>
    /// Returns null when the request is not authenticated. Otherwise it prefers the User already
    /// resolved by the authorization context, and falls back to looking up UserId unless that is
    /// Guid.Empty.
    /// </summary>
    private async Task<User?> GetUser()
    {
        var auth = await _authorizationContext.GetAuthorizationInfo(HttpContext).ConfigureAwait(false);
        if (auth?.IsAuthenticated != true) return null;
        return auth.User ?? (auth.UserId == Guid.Empty ? null : _userManager.GetUserById(auth.UserId));
    }
    private WatchOrderEntryWriteRequest EnrichReference(WatchOrderEntryWriteRequest request, User user)
    {
        // Season entries are returned unchanged; their sources are carried in the selection, not
        // in a single library item.
        if (request.Type == "season") return request;

        // Entries with no library link, those with only external ids, pass through untouched.
        if (string.IsNullOrWhiteSpace(request.JellyfinItemId))
        {
            return request;
        }
        if (!TryId(request.JellyfinItemId, out var id))
        {
            throw new ArgumentException("Invalid Jellyfin item ID.");
        }
        // An id that parses but matches no library item leaves the request as sent, keeping
        // whatever reference values it carries.
        var item = _libraryManager.GetItemById(id);
        if (item is null)
        {
            return request;
        }
        // A linked item the caller cannot see is refused, so entries cannot expose titles hidden
        // from that user.
        if (!item.IsVisible(user))
        {
            throw new ArgumentException("This item is not available to you.");
        }
        // Any type other than the four listed expects a Folder. Example: type "episode" linked to
        // a series item fails the check below and yields 400.
        var expected = request.Type switch
        {
            "movie" => BaseItemKind.Movie,
            "episode" => BaseItemKind.Episode,
            "show" => BaseItemKind.Series,
            "collection" => BaseItemKind.BoxSet,
            _ => BaseItemKind.Folder
        };
        if (item.GetBaseItemKind() != expected)
        {
            throw new ArgumentException("The selected library item does not match the entry type.");
        }
        // Only episodes get a series lookup, done through SeriesId.
        var episode = item as Episode;
        var series = episode is null ? null : _libraryManager.GetItemById(episode.SeriesId);
        // The item's own display name and catalogue ids only fill blanks in the request. When a
        // series is found, its ids replace the request's series values, and for episodes the
        // season and episode numbers always come from the item. Example: an episode with
        // ParentIndexNumber 2 and IndexNumber 5 stores 2 and 5 whatever the request says.
        return request with
        {
            DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? item.Name : request.DisplayName,
            TmdbId = string.IsNullOrWhiteSpace(request.TmdbId) ? item.ProviderIds?.GetValueOrDefault("Tmdb") ?? string.Empty : request.TmdbId,
            ImdbId = string.IsNullOrWhiteSpace(request.ImdbId) ? item.ProviderIds?.GetValueOrDefault("Imdb") ?? string.Empty : request.ImdbId,
            SeriesTmdbId = series?.ProviderIds?.GetValueOrDefault("Tmdb") ?? request.SeriesTmdbId,
            SeriesImdbId = series?.ProviderIds?.GetValueOrDefault("Imdb") ?? request.SeriesImdbId,
            SeasonNumber = item is Episode ? item.ParentIndexNumber : request.SeasonNumber,
            EpisodeNumber = item is Episode ? item.IndexNumber : request.EpisodeNumber
        };
    }

    [HttpPut("Orders/{orderId}/Entries")]
    public async Task<IActionResult> ReplaceEntries(string orderId, [FromBody] IReadOnlyList<WatchOrderEntryImportRequest> request)
    {
        var user = await GetUser().ConfigureAwait(false);
        if (user is null) return Unauthorized();
        if (!TryId(orderId, out var id)) return BadRequest();
        var set = GetOrderSet(id, user);
        if (set is null) return NotFound();
        if (!CanEdit(set, user)) return Forbid();
        try
        {
            // Each row needs a parseable Id and, at most, a parent that parses. ToArray runs the
            // whole projection first, so a bad row throws before the store is touched and nothing
            // is replaced.
            var entries = request.Select(row => TryId(row.Id, out var entryId)
                    && TryNullableId(row.ParentEntryId, out var parentId)
                    ? WatchOrderEntryDefinition.Create(id, EnrichReference(row.Entry, user)) with { Id = entryId, ParentEntryId = parentId }
                    : throw new ArgumentException("Invalid entry identity."))
                .ToArray();
            // The order's whole entry list is swapped for this array.
            _store.ReplaceEntries(id, entries);
            _nativeSync.QueueSynchronization();
            return NoContent();
        }
        catch (ArgumentException ex) { return BadRequest(new { error = ex.Message }); }
    }

    private WatchOrderSetRecord? GetOrderSet(Guid orderId, User user)
    {
        var order = _store.GetOrder(orderId);
        // Returns null when the order does not exist or its set is not visible to the user.
        return order is null ? null : _store.GetSet(order.SetId, user.Id, true, true);
    }

    /// <summary>
    /// Admins may edit any set; anyone else only personal sets whose owner is themselves, so global
    /// sets are admin-only.
    /// </summary>
    private static bool CanEdit(WatchOrderSetRecord set, User user) =>
        IsAdmin(user) || (set.Visibility == "personal" && set.OwnerUserId == user.Id);

    /// <summary>
    /// Admin status requires a permission of kind IsAdministrator whose Value is true; a permission
    /// present with Value false does not count.
    /// </summary>
    private static bool IsAdmin(User user) => user.Permissions.Any(permission => permission.Kind == PermissionKind.IsAdministrator && permission.Value);
    /// <summary>
    /// All ids are sent in "N" form, and a set without an owner sends ownerUserId as null.
    /// </summary>
    private static object SetDto(WatchOrderSetRecord set) => new
    {
        id = set.Id.ToString("N"),
        name = set.Name,
        description = set.Description,
        visibility = set.Visibility,
        ownerUserId = set.OwnerUserId?.ToString("N"),
        enabled = set.Enabled,
        isHiddenForUser = set.IsHiddenForUser,
        sortIndex = set.SortIndex,
        artworkSource = set.ArtworkSource
    };
    private static object OrderDto(WatchOrderRecord order) => new
    {
        id = order.Id.ToString("N"),
        setId = order.SetId.ToString("N"),
        name = order.Name,
        description = order.Description,
        sortIndex = order.SortIndex,
        artworkSource = order.ArtworkSource
    };
    /// <summary>
    /// The parent and library ids become null when absent. seasonSources is filled only for season
    /// entries, parsed from SelectionJson; every other type gets an empty list.
    /// </summary>
    private static object EntryDto(WatchOrderEntryRecord entry) => new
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
        seasonSources = (entry.Type == "season" ? SeasonSelection.FromJson(entry.SelectionJson).Seasons : Array.Empty<SeasonSource>()).Select(source => new
        {
            tmdbId = source.TmdbId,
            imdbId = source.ImdbId,
            seasonNumber = source.SeasonNumber,
            alias = source.Alias
        })
    };
    /// <summary>
    /// Turns null into an empty string and trims everything else, so input made only of whitespace
    /// also ends up empty.
    /// </summary>
    private static string Optional(string? value) => value?.Trim() ?? string.Empty;
    private static bool TryId(string value, out Guid id) => Guid.TryParse(value, out id);
    /// <summary>
    /// Blank input succeeds with null. Otherwise it succeeds only if the text parses. Example: ""
    /// gives true and null; "x" gives false and null.
    /// </summary>
    private static bool TryNullableId(string? value, out Guid? id)
    {
        if (string.IsNullOrWhiteSpace(value)) { id = null; return true; }
        var ok = Guid.TryParse(value, out var parsed);
        id = ok ? parsed : null;
        return ok;
    }

    /// <summary>
    /// Succeeds only when every string parses, no id repeats, and the ids, sorted, equal the
    /// expected ids, sorted; that makes them a permutation. Example with expected {A, B, C}: [C, A,
    /// B] passes and ids keeps the order C, A, B; [A, A, B] fails the duplicate check; [A, B] fails
    /// the comparison. Two empty lists pass.
    /// </summary>
    private static bool TryExactIds(IReadOnlyList<string> values, IEnumerable<Guid> expected, out List<Guid> ids)
    {
        ids = new List<Guid>();
        // Returns false at the first unparseable value, leaving ids only partly filled.
        foreach (var value in values) { if (!TryId(value, out var id)) return false; ids.Add(id); }
        var required = expected.ToArray();
        return ids.Distinct().Count() == ids.Count && ids.Order().SequenceEqual(required.Order());
    }
}
