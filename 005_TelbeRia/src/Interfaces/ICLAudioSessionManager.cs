using TelbeRia.Events;

namespace TelbeRia.Interfaces;

public interface ICLAudioSessionManager
{
    void RefreshSessions();
    IEnumerable<ICLAudioSession> Sessions { get; }
    event EventHandler<AudioSessionCreatedEventArgs>? OnSessionCreated;
}
