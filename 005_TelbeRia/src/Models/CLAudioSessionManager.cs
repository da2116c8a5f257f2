using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using TelbeRia.Events;
using TelbeRia.Interfaces;

namespace TelbeRia.Models;

/// <summary>
/// Wraps NAudio's session manager; it listens to NAudio's session-created callback only while
/// OnSessionCreated has subscribers.
/// </summary>
public sealed class CLAudioSessionManager(AudioSessionManager audioSessionManager) : ICLAudioSessionManager, IDisposable
{
    private EventHandler<AudioSessionCreatedEventArgs>? _sessionCreated;

    public void RefreshSessions() => audioSessionManager.RefreshSessions();

    public IEnumerable<ICLAudioSession> Sessions
    {
        get
        {
            // Each read builds a new list of new wrappers, so two reads never share instances.
            var sessions = audioSessionManager.Sessions;
            var result = new List<ICLAudioSession>(sessions.Count);
            for (var i = 0; i < sessions.Count; i++)
            {
                result.Add(new CLAudioSession(sessions[i]));
            }

            return result;
        }
    }

    public event EventHandler<AudioSessionCreatedEventArgs>? OnSessionCreated
    {
        add
        {
            // NAudio is hooked only for the first subscriber, and unhooked when the last one
            // leaves. Balanced adds and removes therefore never hook SessionCreated twice.
            if (_sessionCreated == null)
            {
                audioSessionManager.OnSessionCreated += SessionCreated;
            }
            _sessionCreated += value;
        }
        remove
        {
            _sessionCreated -= value;
            if (_sessionCreated == null)
            {
                audioSessionManager.OnSessionCreated -= SessionCreated;
            }
        }
    }

    /// <summary>
    /// Each callback wraps the raw COM interface in a new AudioSessionControl and CLAudioSession.
    /// </summary>
    private void SessionCreated(object sender, IAudioSessionControl newSession) =>
        _sessionCreated?.Invoke(this, new AudioSessionCreatedEventArgs(new CLAudioSession(new AudioSessionControl(newSession))));

    public void Dispose()
    {
        // This unhooks whether or not anyone is still subscribed, and drops all subscribers.
        audioSessionManager.OnSessionCreated -= SessionCreated;
        _sessionCreated = null;
    }
}
