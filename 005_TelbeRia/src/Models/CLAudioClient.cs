using NAudio.CoreAudioApi;
using TelbeRia.Interfaces;

namespace TelbeRia.Models;

/// <summary>
/// A shared-mode stream in the device's mix format over NAudio's AudioClient; starting it makes
/// the endpoint's meter run (used for mic levels).
/// </summary>
public sealed class CLAudioClient(AudioClient audioClient) : ICLAudioClient
{
    private const long BUFFER_DURATION_100NS = 10_000_000;

    public void Initialize() =>
        audioClient.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None, BUFFER_DURATION_100NS, 0,
            audioClient.MixFormat, Guid.Empty);

    public void Start() => audioClient.Start();

    public void Stop() => audioClient.Stop();

    public void Dispose() => audioClient.Dispose();
}
