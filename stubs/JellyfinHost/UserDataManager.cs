// Stands in for the server's user data manager (IUserDataManager): played state per user and item,
// kept in memory; saving raises UserDataSaved.
using System.Collections.Concurrent;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;

namespace JellyfinHost;

public sealed class UserDataManager : IUserDataManager
{
    private readonly ConcurrentDictionary<(Guid User, Guid Item), UserItemData> _data = new();

    public event EventHandler<UserDataSaveEventArgs>? UserDataSaved;

    public UserItemData GetUserData(User user, BaseItem item)
        => _data.GetValueOrDefault((user.Id, item.Id)) ?? new UserItemData { Key = item.Id.ToString("N") };

    public void SaveUserData(User user, BaseItem item, UserItemData userData, UserDataSaveReason reason, CancellationToken cancellationToken)
    {
        _data[(user.Id, item.Id)] = userData;
        UserDataSaved?.Invoke(this, new UserDataSaveEventArgs { UserId = user.Id, Item = item, UserData = userData, SaveReason = reason, Keys = [userData.Key] });
    }

    /// <summary>As the server: under 5 % keeps no position, past 90 % (or no runtime) counts as played.</summary>
    public bool UpdatePlayState(BaseItem item, UserItemData data, long? reportedPositionTicks)
    {
        // A null position counts as 0 here, whereas the server substitutes the runtime.
        var position = reportedPositionTicks ?? 0;
        var runtime = item.RunTimeTicks ?? 0;
        // The 5 and 90 percent limits are fixed here, whereas the server reads its minimum and
        // maximum resume percentages from configuration.
        var percent = runtime > 0 ? 100.0 * position / runtime : 100;
        var played = percent >= 90;
        data.PlaybackPositionTicks = played || percent < 5 ? 0 : position;
        if (played)
        {
            data.Played = true;
            data.PlayCount++;
        }

        data.LastPlayedDate = DateTime.UtcNow;
        return played;
    }

    public void SaveUserData(User user, BaseItem item, UpdateUserItemDataDto userDataDto, UserDataSaveReason reason) => throw new NotImplementedException();
    public UserItemDataDto? GetUserDataDto(BaseItem item, User user) => throw new NotImplementedException();
    public UserItemDataDto? GetUserDataDto(BaseItem item, BaseItemDto? itemDto, User user, DtoOptions options) => throw new NotImplementedException();
}
