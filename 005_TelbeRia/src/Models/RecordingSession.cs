/*
 * Keeps an audio client from the device initialized and started for the object's lifetime. A
 * COMException while getting, initializing or starting it is logged, and the client is disposed
 * and set to null, so Dispose then does nothing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using ElraBex.Helper;
using ElraBex.Models;
using TelbeRia.Interfaces;

namespace TelbeRia.Models;

public sealed class RecordingSession : IDisposable
{
    private ICLAudioClient? _audioClient;

    public RecordingSession(IGetAudioClient device)
    {
        try //https://github.com/naudio/NAudio/issues/967
        {
            _audioClient = device.GetAudioClient();
            _audioClient.Initialize();
            _audioClient.Start();
        }
        catch (COMException e)
        {
            LogHelper.Logger.LogError("Unable to create a recording session to show mic levels: {Exception}",
                e.ToString());
            _audioClient?.Dispose();
            _audioClient = null;
        }
    }
    public void Dispose()
    {
        // Stops and disposes the client on a pool thread and blocks until that finishes. A Stop
        // failure is logged and disposal still happens.
        Task.Run(() =>
        {
            try
            {
                _audioClient?.Stop();
            }
            catch (Exception e)
            {
                LogHelper.Logger.LogWarning(e, "Exception caught while stopping AudioClient");
            }
            _audioClient?.Dispose();
            _audioClient = null;
        }).Wait();
    }
}
