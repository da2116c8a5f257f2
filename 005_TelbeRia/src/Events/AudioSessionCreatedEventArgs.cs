using TelbeRia.Interfaces;

namespace TelbeRia.Events;

public class AudioSessionCreatedEventArgs(ICLAudioSession session) : EventArgs
{
    public ICLAudioSession Session { get; } = session;
}
