using NAudio.CoreAudioApi.Interfaces;

namespace TelbeRia.Interfaces;

/// <summary>
/// What an AudioSessionEventHandler reports back to the owner of the sessions.
/// </summary>
public interface IManageAudioSessions
{
    void AddProcess(string exeName, uint pid);
    void RemoveProcess(string exeName, uint pid);
    void NotifyUnregistered(IAudioSessionEventsHandler handler);
}
