using System;
using ElraBex.Helper;
using NAudio.CoreAudioApi;

namespace TelbeRia.Interfaces;

/// <summary>
/// The NAudio version of this class is sealed, but not labeled so.
/// </summary>
public interface ICLAudioClient : IDisposable
{
    //
    // Summary:
    //     Initializes the audio client.
    void Initialize();
    //
    // Summary:
    //     Starts the audio client.
    void Start();
    //
    // Summary:
    //     Stops the audio client.
    void Stop();
}
