// Stands in for the server's items API (ItemsController, UserLibraryController, UserViewsController):
// the routes the Multilang items proxy forwards to, answered from the stand-in library as JSON
// items with the BaseItemDto fields the plug-ins read. A folder's children come through
// Folder.GetItems / GetChildren as in the server, so plug-in folders list in their own order.
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Querying;
using Microsoft.Extensions.Primitives;

namespace JellyfinHost;

public static class ItemsRoutes
{
    public static void MapItemsRoutes(this WebApplication app)
    {
        app.MapGet("/Users/{userId:guid}/Items", (Guid userId, HttpContext context) => Items(context, userId));
        app.MapGet("/Items", (Guid? userId, HttpContext context) => Items(context, userId));
        app.MapGet("/Users/{userId:guid}/Items/{itemId:guid}", (Guid userId, Guid itemId, HttpContext context) => Item(context, userId, itemId));
        app.MapGet("/Items/{itemId:guid}", (Guid itemId, Guid? userId, HttpContext context) => Item(context, userId, itemId));
        app.MapGet("/Users/{userId:guid}/Views", (Guid userId, HttpContext context) => Views(context, userId));
        app.MapGet("/UserViews", (Guid? userId, HttpContext context) => Views(context, userId));
        // The stored file is sent as it is, and only the first image of the type; options the
        // server's image route takes, such as size or format, are ignored.
        app.MapGet("/Items/{itemId:guid}/Images/{type}", (Guid itemId, ImageType type, ILibraryManager library) =>
            library.GetItemById(itemId)?.GetImageInfo(type, 0) is { } image && File.Exists(image.Path) ? Results.File(image.Path) : Results.NotFound());
    }

    /// <summary>The caller, when the route names no other user (the plug-ins ask only for their caller).</summary>
    private static async Task<(User? User, IResult? Error)> ResolveUser(HttpContext context, Guid? userId)
    {
        var caller = await HostRoutes.GetUser(context);
        if (caller is null)
        {
            return (null, Results.Unauthorized());
        }

        // Any other user id gives 403, even for an administrator, whom the server lets query other
        // users.
        return userId is not Guid id || id == Guid.Empty || id == caller.Id ? (caller, null) : (null, Results.StatusCode(StatusCodes.Status403Forbidden));
    }

    private static async Task<IResult> Items(HttpContext context, Guid? userId)
    {
        var (user, error) = await ResolveUser(context, userId);
        if (user is null)
        {
            return error!;
        }

        var library = context.RequestServices.GetRequiredService<LibraryManager>();
        var q = context.Request.Query;
        var parentId = Guid.TryParse(q["ParentId"], out var id) ? id : Guid.Empty;
        var folder = parentId == Guid.Empty ? library.GetUserRootFolder() : library.GetItemById(parentId) as Folder;
        if (folder is null)
        {
            return Results.NotFound();
        }

        // Only these query parameters are read; others the server's items route accepts, such as
        // Fields or filter flags, are ignored.
        var query = new InternalItemsQuery(user)
        {
            ParentId = parentId,
            Recursive = bool.TryParse(q["Recursive"], out var recursive) && recursive,
            IncludeItemTypes = List(q["IncludeItemTypes"]).Select(Enum.Parse<BaseItemKind>).ToArray(),
            StartIndex = int.TryParse(q["StartIndex"], out var start) ? start : null,
            Limit = int.TryParse(q["Limit"], out var limit) ? limit : null,
            OrderBy = List(q["SortBy"]).Select(by => (Enum.Parse<ItemSortBy>(by, true),
                string.Equals(q["SortOrder"], "Descending", StringComparison.OrdinalIgnoreCase) ? SortOrder.Descending : SortOrder.Ascending)).ToArray()
        };

        var result = folder.GetItems(query);
        return Page(result.Items, result.TotalRecordCount, query.StartIndex ?? 0);
    }

    private static async Task<IResult> Item(HttpContext context, Guid? userId, Guid itemId)
    {
        var (user, error) = await ResolveUser(context, userId);
        if (user is null)
        {
            return error!;
        }

        var item = context.RequestServices.GetRequiredService<ILibraryManager>().GetItemById(itemId);
        return item is not null && item.IsVisibleStandalone(user) ? Results.Ok(Dto(item)) : Results.NotFound();
    }

    private static async Task<IResult> Views(HttpContext context, Guid? userId)
    {
        var (user, error) = await ResolveUser(context, userId);
        if (user is null)
        {
            return error!;
        }

        var views = UserViews(context.RequestServices.GetRequiredService<LibraryManager>(), user);
        return Page(views, views.Count, 0);
    }

    /// <summary>The user root's children (library folders and plug-in folders), leaving out deleted plug-in folders.</summary>
    private static List<BaseItem> UserViews(LibraryManager library, User user)
        => library.GetUserRootFolder().GetChildren(user, true).Where(i => library.GetItemById(i.Id) is not null).ToList();

    private static IResult Page(IEnumerable<BaseItem> items, int total, int start)
        => Results.Ok(new { Items = items.Select(Dto).ToArray(), TotalRecordCount = total, StartIndex = start });

    private static string[] List(StringValues value)
        => value.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static object Dto(BaseItem item)
    {
        // The same fields come back whatever the request's Fields parameter asks for, unlike the
        // server, which fills optional fields only on request.
        return new
        {
            item.Id,
            item.Name,
            item.SortName,
            item.OriginalTitle,
            Type = item.GetBaseItemKind(),
            item.IsFolder,
            (item as IHasCollectionType)?.CollectionType,
            item.ProductionYear,
            item.PremiereDate,
            item.IndexNumber,
            item.ParentIndexNumber,
            item.RunTimeTicks,
            item.Overview,
            Taglines = item.Tagline is null ? Array.Empty<string>() : [item.Tagline],
            item.Genres,
            ImageTags = item.ImageInfos.Where(i => i.Type != ImageType.Backdrop).DistinctBy(i => i.Type).ToDictionary(i => i.Type.ToString(), Tag),
            BackdropImageTags = item.ImageInfos.Where(i => i.Type == ImageType.Backdrop).Select(Tag).ToArray(),
            (item as IHasSeries)?.SeriesName,
            item.MediaType
        };
    }

    /// <summary>As the server: an image's tag is the MD5 of its path and modification time.</summary>
    private static string Tag(ItemImageInfo image) => (image.Path + image.DateModified.Ticks).GetMD5().ToString("N");
}
