/*
 * Keeps a live list of TDevice wrappers for the system's audio endpoints. The constructor starts a
 * background task that wraps every active endpoint of either flow and only then subscribes to add
 * and remove notifications. The getters wait for that task and return copies taken under the list
 * lock. Notifications update the list and raise DeviceChanged. Every device shares one
 * SingleThreadExecutor. Dispose waits for the enumeration to finish, then disposes the devices and
 * the executor and unsubscribes the handlers.
 */
using ElraBex.Helper;
using ElraBex.Models;
using TelbeRia.Events;
using TelbeRia.Interfaces;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace TelbeRia.Helper;

public class DeviceManager<TDevice> : IDisposable where TDevice : IDevice
{
    private bool _disposed;
   
    /// <summary>
    /// Every read and write of this list happens under a lock on the list itself.
    /// </summary>
    private readonly List<TDevice> _deviceList = [];
    private readonly SingleThreadExecutor _executor;

    public DeviceManager(ICLMMDeviceEnumerator deviceEnumerator, AudioDeviceNotificationClient notificationClient)
    {
        DeviceEnumerator = deviceEnumerator;
        _executor = new SingleThreadExecutor();
        InitializedDevicesTask =
            Task.Run(() =>
            {
            var devices = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active);
            lock (_deviceList)
            {
                foreach (var d in devices)
                {
                    var sw = Stopwatch.StartNew();
                    // A device that fails to construct is logged and skipped, so the remaining
                    // endpoints are still added. Creation time is logged either way.
                    try
                    {
                        _deviceList.Add(CreateDevice(d, notificationClient, deviceEnumerator, _executor));
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Logger.LogError("Failure to add device in device manager {Exception}", ex.ToString());

                    }
                    LogHelper.Logger.LogInformation("Device creation {Time} ms", sw.ElapsedMilliseconds);
                }
            }

            // Handlers are attached only after the initial list has been filled.
            notificationClient.OnEndpointAdded += NotificationClient_OnEndpointAdded;
            notificationClient.OnEndpointRemoved += NotificationClient_OnEndpointRemoved;
            });
        NotificationClient = notificationClient;
    }

    /// <summary>
    /// Activator needs TDevice to have a public constructor taking exactly these four argument
    /// types. If none matches, the call throws at run time.
    /// </summary>
    private static TDevice CreateDevice(ICLMMDevice device, AudioDeviceNotificationClient notificationClient, ICLMMDeviceEnumerator enumerator, SingleThreadExecutor executor)
    {
        return (TDevice) Activator.CreateInstance(typeof(TDevice), device, notificationClient, enumerator, executor)!;
    }

    public AudioDeviceNotificationClient NotificationClient { get; }
    public ICLMMDeviceEnumerator DeviceEnumerator { get; }
    public Task InitializedDevicesTask { get; }
    public IEnumerable<TDevice> GetBrinovelPlaybackDevices()
    {
        return GetPlaybackDevices().Where(device => device.BrinovelDeviceData.IsBrinovelDevice);
    }

    public IEnumerable<TDevice> GetBrinovelCodecDevices()
    {
        return GetPlaybackDevices().Where(device => device.BrinovelDeviceData.IsBrinovelCodec);
    }
    
    /// <summary>
    /// Prefers the codec device that is the current default multimedia render endpoint, then the
    /// first codec in list order, and finally null.
    /// </summary>
    public TDevice? GetFirstBrinovelCodecDevice()
    {
        using var defaultDevice = DeviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var devices = GetBrinovelCodecDevices().ToArray();
        var defaultDeviceDevice = devices.SingleOrDefault(device => device.Id == defaultDevice?.ID);

        return defaultDeviceDevice ?? devices.FirstOrDefault();
    }

    /// <summary>
    /// Blocks until the initial enumeration finishes. The copy lets callers iterate while
    /// notifications change the list.
    /// </summary>
    public IEnumerable<TDevice> GetRecordingDevices()
    {
        InitializedDevicesTask.Wait();
        lock (_deviceList)
        {
            return _deviceList.Where(d => d.Flow == DataFlow.Capture).ToList();
        }
    }

    public IEnumerable<TDevice> GetPlaybackDevices()
    {
        InitializedDevicesTask.Wait();
        lock (_deviceList)
        {
            return _deviceList.Where(d => d.Flow == DataFlow.Render).ToList();
        }
    }

    public IEnumerable<TDevice> GetAllDevices()
    {
        InitializedDevicesTask.Wait();
        lock (_deviceList)
        {
            return _deviceList.ToList();
        }
    }

    public event EventHandler<DeviceEventArgs<TDevice>>? DeviceChanged;

    /// <summary>
    /// Does not wait for the initial enumeration. Ids are compared with string.Equals, and the
    /// result is null when nothing matches.
    /// </summary>
    public TDevice GetDeviceById(string id)
    {
        lock (_deviceList)
        {
            return _deviceList.Find(d => d.Id.Equals(id))!;
        }
    }
    /// <summary>
    /// The device is removed under the lock, but the Remove event is raised after the lock is
    /// released. Disposal comes last, so handlers still get a live object.
    /// </summary>
    private void NotificationClient_OnEndpointRemoved(object? sender, DeviceIdEventArgs e)
    {
        var removedDevice = GetDeviceById(e.DeviceId);
        lock (_deviceList)
        {
            LogHelper.Logger.LogInformation("Endpoint removed: {DeviceId}", e.DeviceId);
            if (removedDevice is null)
            {
                return;
            }

            _deviceList.Remove(removedDevice);
        }
        DeviceChanged?.Invoke(this, new DeviceEventArgs<TDevice>(DeviceEventArgs<TDevice>.Type.Remove, removedDevice));
        removedDevice.Dispose();
    }

    /// <summary>
    /// An existing entry with the same id is replaced: it is removed, announced with a Remove event
    /// and disposed. A fresh wrapper is then built from the enumerator.
    /// </summary>
    private void NotificationClient_OnEndpointAdded(object? sender, DeviceIdEventArgs e)
    {
        try
        {
            LogHelper.Logger.LogDebug("*** BEGIN DeviceManager has been notified of new device! ***");
            var newDevice = GetDeviceById(e.DeviceId);
            lock (_deviceList)
            {
                if (newDevice is not null)
                {
                    LogHelper.Logger.LogInformation("D2: {device} [{state}]", newDevice.FriendlyName, newDevice.State);

                    _deviceList.Remove(newDevice);
                    DeviceChanged?.Invoke(this,
                        new DeviceEventArgs<TDevice>(DeviceEventArgs<TDevice>.Type.Remove, newDevice));
                    newDevice.Dispose();
                }
                newDevice = CreateDevice(DeviceEnumerator.GetDevice(e.DeviceId), NotificationClient, DeviceEnumerator, _executor);
                // A newly created device that is not active is disposed without being added or
                // announced.
                if (!DeviceState.Active.Equals(newDevice.State))
                {
                    LogHelper.Logger.LogInformation("D3: {device} [{state}]", newDevice.FriendlyName, newDevice.State);
                    newDevice.Dispose();
                    return;
                }
                _deviceList.Add(newDevice);
                LogHelper.Logger.LogInformation("Endpoint added: {DeviceId}", e.DeviceId);
            }
            // The Add event is raised outside the lock, and only for active devices.
            DeviceChanged?.Invoke(this, new DeviceEventArgs<TDevice>(DeviceEventArgs<TDevice>.Type.Add, newDevice));
            LogHelper.Logger.LogDebug("*** END DeviceManager notification of new device! ***");
        }
        catch (Exception exception)
        {
            LogHelper.Logger.LogError(exception, "DeviceManager exception during new device addition");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Calls after the first one, and calls with disposing false, do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed || !disposing)
        {
            return;
        }
        // Cleanup runs on a pool thread and is awaited; it waits for the enumeration to finish
        // first, so the list it clears and the handlers it removes stay gone.
        Task.Run(() =>
        {
            // WaitAny does not throw when the task faulted, unlike Wait, so cleanup still runs.
            Task.WaitAny(InitializedDevicesTask);
            // Task.Dispose is only valid once the task is in a completed state.
            if (InitializedDevicesTask.Status is TaskStatus.RanToCompletion or TaskStatus.Canceled or TaskStatus.Faulted)
            {
                InitializedDevicesTask.Dispose();
            }
            lock (_deviceList)
            {
                _deviceList.ForEach(d => d.Dispose());
                _deviceList.Clear();
            }
            _executor.Dispose();
            NotificationClient.OnEndpointAdded -= NotificationClient_OnEndpointAdded;
            NotificationClient.OnEndpointRemoved -= NotificationClient_OnEndpointRemoved;
            _disposed = true;
        }).Wait();
    }
}
