// Stands in for the server's own API routes that the plug-ins and their jobs reach: plug-in pages,
// scheduled task runs, plug-in uninstall, a user's policy, played state and playback stop reports.
// Also the server's JSON defaults (JsonDefaults: PascalCase, no naming policy).
using System.Text.Json;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using Jellyfin.Extensions.Json;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Tasks;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.StaticFiles;

namespace JellyfinHost;

public static class HostRoutes
{
    public sealed record PlaybackStopped(Guid ItemId, long? PositionTicks);

    public static void UseServerJson(JsonSerializerOptions options)
    {
        var defaults = JsonDefaults.PascalCaseOptions;
        options.PropertyNamingPolicy = defaults.PropertyNamingPolicy;
        options.DictionaryKeyPolicy = defaults.DictionaryKeyPolicy;
        options.DefaultIgnoreCondition = defaults.DefaultIgnoreCondition;
        options.NumberHandling = defaults.NumberHandling;
        options.ReadCommentHandling = defaults.ReadCommentHandling;
        options.PropertyNameCaseInsensitive = true;
        foreach (var converter in defaults.Converters)
        {
            options.Converters.Add(converter);
        }
    }

    /// <summary>The user the request's token belongs to, or null.</summary>
    public static async Task<User?> GetUser(HttpContext context)
        => (await context.RequestServices.GetRequiredService<IAuthorizationContext>().GetAuthorizationInfo(context)).User;

    private static async Task<IResult?> RequireAdmin(HttpContext context)
    {
        var user = await GetUser(context);
        return user is null ? Results.Unauthorized() : user.HasPermission(PermissionKind.IsAdministrator) ? null : Results.StatusCode(StatusCodes.Status403Forbidden);
    }

    public static void MapHostRoutes(this WebApplication app, IReadOnlyList<IPlugin> plugins)
    {
        app.MapGet("/web/ConfigurationPage", (string name) =>
        {
            var (plugin, page) = plugins.OfType<IHasWebPages>().SelectMany(p => p.GetPages().Select(page => (p, page)))
                .FirstOrDefault(x => string.Equals(x.page.Name, name, StringComparison.OrdinalIgnoreCase));
            var stream = page is null ? null : plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            return stream is null
                ? Results.NotFound()
                : Results.Stream(stream, new FileExtensionContentTypeProvider().TryGetContentType(page!.EmbeddedResourcePath, out var type) ? type : "text/html");
        });

        app.MapPost("/ScheduledTasks/Running/{key}", async (string key, HttpContext context) =>
        {
            if (await RequireAdmin(context) is { } denied)
            {
                return denied;
            }

            var task = context.RequestServices.GetServices<IScheduledTask>().FirstOrDefault(t => t.Key == key);
            if (task is null)
            {
                return Results.NotFound();
            }

            app.Logger.LogInformation("Running task {Key} ({Name})", task.Key, task.Name);
            // The task runs inside the request, and the answer comes only when it ends, with
            // cancellation tied to the request; the server's route queues the task and returns 204
            // at once.
            await task.ExecuteAsync(new Progress<double>(), context.RequestAborted);
            return Results.NoContent();
        });

        app.MapDelete("/Plugins/{id:guid}", async (Guid id, HttpContext context) =>
        {
            if (await RequireAdmin(context) is { } denied)
            {
                return denied;
            }

            var plugin = plugins.FirstOrDefault(p => p.Id == id);
            if (plugin is null)
            {
                return Results.NotFound();
            }

            // Only OnUninstalling is called, and the plug-in stays loaded and listed; the server
            // also marks the plug-in for removal.
            plugin.OnUninstalling();
            return Results.NoContent();
        });

        app.MapPost("/Users/{userId:guid}/Policy", async (Guid userId, UserPolicy policy, HttpContext context) =>
        {
            if (await RequireAdmin(context) is { } denied)
            {
                return denied;
            }

            var users = context.RequestServices.GetRequiredService<IUserManager>();
            if (users.GetUserById(userId) is null)
            {
                return Results.NotFound();
            }

            await users.UpdatePolicyAsync(userId, policy);
            return Results.NoContent();
        });

        app.MapPost("/Users/{userId:guid}/PlayedItems/{itemId:guid}", async (Guid userId, Guid itemId, HttpContext context) =>
        {
            var caller = await GetUser(context);
            var services = context.RequestServices;
            var user = services.GetRequiredService<IUserManager>().GetUserById(userId);
            var item = services.GetRequiredService<ILibraryManager>().GetItemById(itemId);
            // A caller acting for another user without admin rights gets 401 here, where the
            // server answers 403.
            if (caller is null || (caller.Id != userId && !caller.HasPermission(PermissionKind.IsAdministrator)))
            {
                return Results.Unauthorized();
            }

            if (user is null || item is null)
            {
                return Results.NotFound();
            }

            var userData = services.GetRequiredService<IUserDataManager>();
            var data = userData.GetUserData(user, item)!;
            // The played fields are set directly and the playback position is left as it is; the
            // server's MarkPlayed also resets the position to zero.
            data.Played = true;
            data.PlayCount++;
            data.LastPlayedDate = DateTime.UtcNow;
            userData.SaveUserData(user, item, data, UserDataSaveReason.TogglePlayed, CancellationToken.None);
            return Results.Ok(new UserItemDataDto { Key = data.Key, ItemId = item.Id, Played = true, PlayCount = data.PlayCount, LastPlayedDate = data.LastPlayedDate });
        });

        app.MapPost("/Sessions/Playing/Stopped", async (PlaybackStopped report, HttpContext context) =>
        {
            var user = await GetUser(context);
            var item = context.RequestServices.GetRequiredService<ILibraryManager>().GetItemById(report.ItemId);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            if (item is null)
            {
                return Results.NotFound();
            }

            context.RequestServices.GetRequiredService<SessionManager>().ReportPlaybackStopped(user, item, report.PositionTicks);
            return Results.NoContent();
        });
    }
}
