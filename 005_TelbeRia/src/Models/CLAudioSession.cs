using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using TelbeRia.Interfaces;

namespace TelbeRia.Models;

public class CLAudioSession(AudioSessionControl session) : ICLAudioSession
{
    public bool Mute
    {
        get => session.SimpleAudioVolume.Mute;
        set => session.SimpleAudioVolume.Mute = value;
    }

    public AudioSessionState State => session.State;

    public uint ProcessId => session.GetProcessID;

    /// <summary>
    /// The file name in the session identifier, which Windows forms as
    /// "{endpoint}|\Device\HarddiskVolumeN\...\app.exe%b{guid}" ("#" for the system sounds).
    /// </summary>
    public string ExeName
    {
        get
        {
            // Takes the part after the last '|' and before the first "%b". For
            // "...|\Device\HarddiskVolume3\Apps\app.exe%b{...}" this gives the path ending in
            // "app.exe".
            var path = session.GetSessionIdentifier.Split('|')[^1].Split("%b")[0];
            // With no backslash, LastIndexOf gives -1, so the whole text is returned, such as "#".
            return path[(path.LastIndexOf('\\') + 1)..];
        }
    }

    public string SessionInstanceIdentifier => session.GetSessionInstanceIdentifier;

    public double[] AudioMeterPeakValues
    {
        get
        {
            // This is one value per channel, copied into a new array on every read.
            var peaks = session.AudioMeterInformation.PeakValues;
            var values = new double[peaks.Count];
            for (var i = 0; i < peaks.Count; i++)
            {
                values[i] = peaks[i];
            }

            return values;
        }
    }

    public void RegisterEventClient(IAudioSessionEventsHandler eventClient) => session.RegisterEventClient(eventClient);

    public void UnRegisterEventClient(IAudioSessionEventsHandler eventClient) => session.UnRegisterEventClient(eventClient);
}
