using NAudio.CoreAudioApi.Interfaces;

namespace TelbeRia.Interfaces;

public interface ICLAudioSession
{
    bool Mute { get; set; }
    AudioSessionState State { get; }
    uint ProcessId { get; }
    string ExeName { get; }
    string SessionInstanceIdentifier { get; }
    double[] AudioMeterPeakValues { get; }
    void RegisterEventClient(IAudioSessionEventsHandler eventClient);
    void UnRegisterEventClient(IAudioSessionEventsHandler eventClient);
}
