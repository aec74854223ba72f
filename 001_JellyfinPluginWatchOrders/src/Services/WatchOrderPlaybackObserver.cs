/*
 * Records when each user finishes an episode or film by listening to server events. Starting the
 * hosted service first initializes the store and only then subscribes to user-data saves and
 * playback stops, so no handler writes to a store that is not ready; stopping unsubscribes both.
 * Each handler turns the item into its media key and stores a completion time taken from the
 * server's UTC clock. The progress service later compares these times with reset times.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.WatchOrders.Models;
using Jellyfin.Plugin.WatchOrders.Native;
using Jellyfin.Plugin.WatchOrders.Data;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Querying;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.WatchOrders.Services;

public sealed record SeasonBrowseItem(int SourceIndex, int EpisodeNumber, BaseItem Item, string Name);
public sealed class WatchOrderPlaybackObserver : IHostedService
{
    private readonly WatchOrderStore store;
    private readonly IUserDataManager userData;
    private readonly ISessionManager sessions;
    public WatchOrderPlaybackObserver(WatchOrderStore store, IUserDataManager userData, ISessionManager sessions) { this.store = store; this.userData = userData; this.sessions = sessions; }
    public async Task StartAsync(CancellationToken cancellationToken) { await store.InitializeAsync(cancellationToken).ConfigureAwait(false); userData.UserDataSaved += OnUserDataSaved; sessions.PlaybackStopped += OnPlaybackStopped; }
    public Task StopAsync(CancellationToken cancellationToken) { userData.UserDataSaved -= OnUserDataSaved; sessions.PlaybackStopped -= OnPlaybackStopped; return Task.CompletedTask; }
    private void OnUserDataSaved(object? sender, UserDataSaveEventArgs args)
    {
        // Only a manual mark-as-played counts. Unmarking, other save reasons, and items that are
        // neither episodes nor films are ignored.
        if (args.SaveReason == UserDataSaveReason.TogglePlayed && args.UserData.Played && args.Item.GetBaseItemKind() is BaseItemKind.Episode or BaseItemKind.Movie)
        {
            store.RecordCompletion(args.UserId, WatchOrderProgressService.MediaKey(args.Item), DateTime.UtcNow);
        }
    }
    private void OnPlaybackStopped(object? sender, PlaybackStopEventArgs args)
    {
        // A null item makes the kind null, which matches the negated pattern, so the handler
        // returns and the item is never null below.
        if (!args.PlayedToCompletion || args.Item?.GetBaseItemKind() is not BaseItemKind.Episode and not BaseItemKind.Movie)
        {
            return;
        }

        var key = WatchOrderProgressService.MediaKey(args.Item);
        // One timestamp is taken for the whole session, so every user watching together gets the
        // same completion time.
        var completedUtc = DateTime.UtcNow;
        foreach (var user in args.Users)
        {
            store.RecordCompletion(user.Id, key, completedUtc);
        }
    }
}
