/*
 * Turns Core Audio endpoint notifications into .NET events about devices being added, removed,
 * made default or having a property changed. The constructor registers the object with the
 * enumerator, and Dispose unregisters it once. Device state changes reuse the added and removed
 * events instead of having their own event. Every event is raised through a null-conditional call,
 * so a notification with no subscriber does nothing.
 */
using TelbeRia.Events;
using TelbeRia.Interfaces;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System.Runtime.InteropServices;

namespace TelbeRia.Helper;

public sealed class AudioDeviceNotificationClient : IMMNotificationClient, IDisposable
{
    private bool _disposed;
    private ICLMMDeviceEnumerator DeviceEnumerator { get; }

    /// <summary>
    /// Registration happens before the caller can attach any handler, so notifications arriving in
    /// that gap are silently dropped.
    /// </summary>
    public AudioDeviceNotificationClient(ICLMMDeviceEnumerator deviceEnumerator)
    {
        DeviceEnumerator = deviceEnumerator;
        deviceEnumerator.RegisterEndpointNotificationCallback(this);
    }

    public void OnDeviceAdded([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId)
    {
        OnEndpointAdded?.Invoke(this, new DeviceIdEventArgs(pwstrDeviceId));
    }
    public void OnDeviceRemoved([MarshalAs(UnmanagedType.LPWStr)] string deviceId)
    {
        OnEndpointRemoved?.Invoke(this, new DeviceIdEventArgs(deviceId));
    }

    public void OnDefaultDeviceChanged(
        DataFlow flow,
        Role role,
        [MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
    {
        var eventArgs = new DefaultDeviceEventArgs(defaultDeviceId, flow, role);
        OnDefaultEndpointChanged?.Invoke(this, eventArgs);
    }

    public void OnDeviceStateChanged(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceId,
        [MarshalAs(UnmanagedType.I4)] DeviceState newState)
    {
        // Subscribers cannot tell a state change from a real add or removal: Active raises the
        // added event, and Disabled, NotPresent and Unplugged raise the removed event. Any other
        // value, such as a combined flag, throws from inside the callback.
        switch (newState)
        {
            case DeviceState.Active:
                OnEndpointAdded?.Invoke(this, new DeviceIdEventArgs(deviceId));
                break;
            case DeviceState.Disabled:
            case DeviceState.NotPresent:
            case DeviceState.Unplugged:
                OnEndpointRemoved?.Invoke(this, new DeviceIdEventArgs(deviceId));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(newState), newState, "DeviceState value not accounted for");
        }
    }

    public void OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId, PropertyKey key)
    {
        OnEndpointPropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(pwstrDeviceId, key));
    }

    public event EventHandler<DeviceIdEventArgs>? OnEndpointAdded;
    public event EventHandler<DeviceIdEventArgs>? OnEndpointRemoved;
    public event EventHandler<DefaultDeviceEventArgs>? OnDefaultEndpointChanged;
    public event EventHandler<PropertyChangedEventArgs>? OnEndpointPropertyChanged;

    public void Dispose()
    {
        // The flag makes a second Dispose a no-op, so the callback is unregistered only once.
        if (_disposed)
        {
            return;
        }

        DeviceEnumerator.UnregisterEndpointNotificationCallback(this);
        _disposed = true;
    }
}
