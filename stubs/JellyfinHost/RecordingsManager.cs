// Stands in for the server's live TV recordings manager (IRecordingsManager), which every Video asks
// whether it is being recorded: this host records nothing.
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.LiveTv;

namespace JellyfinHost;

public sealed class RecordingsManager : IRecordingsManager
{
    public ActiveRecordingInfo? GetActiveRecordingInfo(string path) => null;

    public string? GetActiveRecordingPath(string id) => throw new NotImplementedException();
    public IEnumerable<VirtualFolderInfo> GetRecordingFolders() => throw new NotImplementedException();
    public Task CreateRecordingFolders() => throw new NotImplementedException();
    public void CancelRecording(string timerId, TimerInfo? timer) => throw new NotImplementedException();
    public Task RecordStream(ActiveRecordingInfo recordingInfo, BaseItem channel, DateTime recordingEndDate) => throw new NotImplementedException();
}
