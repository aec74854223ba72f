// Stands in for the server's session manager (ISessionManager): playback stop reports (from the
// host's /Sessions/Playing/Stopped route) update the played state and raise PlaybackStopped; a
// token resolves to a session of its user.
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Entities.Security;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Session;
using MediaBrowser.Model.SyncPlay;

namespace JellyfinHost;

public sealed class SessionManager : ISessionManager
{
    private readonly UserManager _users;
    private readonly UserDataManager _userData;
    private readonly ILogger<SessionManager> _logger;

    public SessionManager(UserManager users, UserDataManager userData, ILogger<SessionManager> logger)
    {
        _users = users;
        _userData = userData;
        _logger = logger;
    }

    public event EventHandler<PlaybackStopEventArgs>? PlaybackStopped;

    /// <summary>As the server: a stop without a position or past the resume window marks the item played.</summary>
    public void ReportPlaybackStopped(User user, BaseItem item, long? positionTicks)
    {
        var data = _userData.GetUserData(user, item);
        var played = _userData.UpdatePlayState(item, data, positionTicks ?? item.RunTimeTicks);
        _userData.SaveUserData(user, item, data, UserDataSaveReason.PlaybackFinished, CancellationToken.None);
        // Only the users, item, position and completion flag are set. The server's event also
        // carries the session and its device and client details.
        PlaybackStopped?.Invoke(this, new PlaybackStopEventArgs { Users = [user], Item = item, PlaybackPositionTicks = positionTicks, PlayedToCompletion = played });
    }

    public Task<SessionInfo> GetSessionByAuthenticationToken(string token, string deviceId, string remoteEndpoint)
    {
        var user = _users.GetUserByToken(token);
        // A new SessionInfo is built on each call with only the user, device id and endpoint set.
        // The server reuses the active session for the device and logs the activity.
        return Task.FromResult(user is null ? null! : new SessionInfo(this, _logger) { UserId = user.Id, UserName = user.Username, DeviceId = deviceId, RemoteEndPoint = remoteEndpoint });
    }

    /// <summary>
    /// These events are declared but never raised here, since the calls that would raise them
    /// throw.
    /// </summary>
    public event EventHandler<PlaybackProgressEventArgs>? PlaybackStart;
    public event EventHandler<PlaybackProgressEventArgs>? PlaybackProgress;
    public event EventHandler<SessionEventArgs>? SessionStarted;
    public event EventHandler<SessionEventArgs>? SessionEnded;
    public event EventHandler<SessionEventArgs>? SessionActivity;
    public event EventHandler<SessionEventArgs>? SessionControllerConnected;
    public event EventHandler<SessionEventArgs>? CapabilitiesChanged;
    public IEnumerable<SessionInfo> Sessions => throw new NotImplementedException();
    public Task<SessionInfo> LogSessionActivity(string appName, string appVersion, string deviceId, string deviceName, string remoteEndPoint, User user) => throw new NotImplementedException();
    public void OnSessionControllerConnected(SessionInfo session) => throw new NotImplementedException();
    public void UpdateDeviceName(string sessionId, string reportedDeviceName) => throw new NotImplementedException();
    public Task OnPlaybackStart(PlaybackStartInfo info) => throw new NotImplementedException();
    public Task OnPlaybackProgress(PlaybackProgressInfo info) => throw new NotImplementedException();
    public Task OnPlaybackProgress(PlaybackProgressInfo info, bool isAutomated) => throw new NotImplementedException();
    /// <summary>
    /// Stops reported through the server's PlaybackStopInfo path throw here. Only
    /// ReportPlaybackStopped updates the played state and raises PlaybackStopped.
    /// </summary>
    public Task OnPlaybackStopped(PlaybackStopInfo info) => throw new NotImplementedException();
    public ValueTask ReportSessionEnded(string sessionId) => throw new NotImplementedException();
    public Task SendGeneralCommand(string controllingSessionId, string sessionId, GeneralCommand command, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendMessageCommand(string controllingSessionId, string sessionId, MessageCommand command, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendPlayCommand(string controllingSessionId, string sessionId, PlayRequest command, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendSyncPlayCommand(string sessionId, SendCommand command, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendSyncPlayGroupUpdate<T>(string sessionId, GroupUpdate<T> command, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendBrowseCommand(string controllingSessionId, string sessionId, BrowseRequest command, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendPlaystateCommand(string controllingSessionId, string sessionId, PlaystateRequest command, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendMessageToAdminSessions<T>(SessionMessageType name, T data, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendMessageToUserSessions<T>(List<Guid> userIds, SessionMessageType name, T data, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendMessageToUserSessions<T>(List<Guid> userIds, SessionMessageType name, Func<T> dataFn, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendMessageToUserDeviceSessions<T>(string deviceId, SessionMessageType name, T data, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendRestartRequiredNotification(CancellationToken cancellationToken) => throw new NotImplementedException();
    public void AddAdditionalUser(string sessionId, Guid userId) => throw new NotImplementedException();
    public void RemoveAdditionalUser(string sessionId, Guid userId) => throw new NotImplementedException();
    public void ReportNowViewingItem(string sessionId, string itemId) => throw new NotImplementedException();
    public Task<AuthenticationResult> AuthenticateNewSession(AuthenticationRequest request) => throw new NotImplementedException();
    public Task<AuthenticationResult> AuthenticateDirect(AuthenticationRequest request) => throw new NotImplementedException();
    public void ReportCapabilities(string sessionId, ClientCapabilities capabilities) => throw new NotImplementedException();
    public void ReportTranscodingInfo(string deviceId, TranscodingInfo info) => throw new NotImplementedException();
    public void ClearTranscodingInfo(string deviceId) => throw new NotImplementedException();
    public SessionInfo GetSession(string deviceId, string client, string version) => throw new NotImplementedException();
    public IReadOnlyList<SessionInfoDto> GetSessions(Guid userId, string deviceId, int? activeWithinSeconds, Guid? controllableUserToCheck, bool isApiKey) => throw new NotImplementedException();
    public Task<SessionInfo> GetSessionByAuthenticationToken(Device info, string deviceId, string remoteEndpoint, string appVersion) => throw new NotImplementedException();
    public Task Logout(string accessToken) => throw new NotImplementedException();
    public Task Logout(Device device) => throw new NotImplementedException();
    public Task RevokeUserTokens(Guid userId, string currentAccessToken) => throw new NotImplementedException();
    public Task CloseIfNeededAsync(SessionInfo session) => throw new NotImplementedException();
    public Task CloseLiveStreamIfNeededAsync(string liveStreamId, string sessionIdOrPlaySessionId) => throw new NotImplementedException();
    public SessionInfoDto ToSessionInfoDto(SessionInfo sessionInfo) => throw new NotImplementedException();
}
