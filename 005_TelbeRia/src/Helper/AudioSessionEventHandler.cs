using ElraBex.Helper;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi.Interfaces;
using TelbeRia.Interfaces;

namespace TelbeRia.Helper;

/// <summary>
/// Registers itself for one session's events and tells the owner when the session's process
/// starts or stops rendering; a disconnected session unregisters.
/// </summary>
public sealed class AudioSessionEventHandler : IAudioSessionEventsHandler
{
    private readonly IManageAudioSessions _owner;
    private readonly ICLAudioSession _session;
    private readonly string _exeName;
    private readonly uint _pid;

    /// <summary>
    /// Name and pid are copied before RegisterEventClient, so a callback that arrives at once finds
    /// them. Removal then uses the same pair as the add, even after the session is gone.
    /// </summary>
    public AudioSessionEventHandler(IManageAudioSessions owner, ICLAudioSession session)
    {
        _owner = owner;
        _session = session;
        _exeName = session.ExeName;
        _pid = session.ProcessId;
        session.RegisterEventClient(this);
    }

    public void OnStateChanged(AudioSessionState state)
    {
        LogHelper.Logger.LogDebug("Session {Exe} {Pid} is now {State}", _exeName, _pid, state);
        // Every state other than active, including inactive and expired, removes the process.
        if (state == AudioSessionState.AudioSessionStateActive)
        {
            _owner.AddProcess(_exeName, _pid);
        }
        else
        {
            _owner.RemoveProcess(_exeName, _pid);
        }
    }

    /// <summary>
    /// The process is removed before unregistering, so the owner does not keep a pid for a
    /// disconnected session.
    /// </summary>
    public void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason)
    {
        _owner.RemoveProcess(_exeName, _pid);
        Unregister();
    }

    public void Unregister()
    {
        _session.UnRegisterEventClient(this);
        _owner.NotifyUnregistered(this);
    }

    public void OnVolumeChanged(float volume, bool isMuted) { }

    public void OnDisplayNameChanged(string displayName) { }

    public void OnIconPathChanged(string iconPath) { }

    public void OnChannelVolumeChanged(uint channelCount, IntPtr newVolumes, uint channelIndex) { }

    public void OnGroupingParamChanged(ref Guid groupingId) { }
}
