using System;
using System.Collections.Generic;
using ElraBex.Helper;
using TelbeRia.Helper;
using TelbeRia.Interfaces;
using TelbeRia.Models;
using ElteRen.Interfaces;
using ElteRen.Models.ConditionPublishers;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

namespace ElteRen.Models;

/// <summary>
/// TelvevexDevice class to extend DeviceBase and publish condition changes
/// </summary>
/// <param name="device"></param>
/// <param name="notificationClient"></param>
/// <param name="executor">Optonal SingleThreadExecutor if the caller needs it</param>
public class TelvevexDevice : DeviceBase
{
    /// <summary>
    /// Resolved lazily from the host on first volume notification, so the device can be built
    /// before the host's services exist.
    /// </summary>
    private ConditionPublisher? _conditionPublisher;
    private ConditionPublisher? ConditionPublisher =>
        _conditionPublisher ??= HostHelper.GetService<ConditionPublisher>();
    public List<IPublishConditionChanges> Publishers { get; } = new();

    public TelvevexDevice(
        ICLMMDevice device,
        AudioDeviceNotificationClient notificationClient,
        ICLMMDeviceEnumerator enumerator,
        SingleThreadExecutor? executor = null
    )
        : base(device, notificationClient, enumerator, executor)
    {
        // Non-Brinovel devices and capture endpoints leave the constructor here with no publishers
        // and no volume subscription.
        var brinovelDeviceData = BrinovelDeviceData;
        if (brinovelDeviceData is { IsBrinovelCodec: false, IsBrinovelSmartAmp: false } ||
            Flow == DataFlow.Capture)
        {
            //
            // Not a supported DSP or it's a capture device. We don't care about these, just return with
            // the default values set.
            //
            return;
        }

        // The use case publisher is added only when settings name a source and list at least one
        // use case; otherwise only the XU publisher is used.
        var useCaseSettings = UseCasePublisher.GetUseCaseOptions(this);
        if (useCaseSettings?.Source != null && useCaseSettings.UseCases is { Count: > 0 })
        {
            var useCasePublisher = new UseCasePublisher(this, useCaseSettings);

            Publishers.Add(useCasePublisher);
            LogHelper.Logger.LogInformation("TelvevexDevice using UseCasePublisher for model {Model}, name {Name}", BrinovelDeviceData.Model, FriendlyName);
        }

        //
        // Add the XU publisher
        //
        var xuPublisher = new XuPublisher(this);
        // The XU publisher is always added for supported playback devices, after any use case
        // publisher, so list order puts use cases first.
        Publishers.Add(xuPublisher);
        LogHelper.Logger.LogInformation("TelvevexDevice using XuPublisher for model {Model}, name {Name}", BrinovelDeviceData.Model, FriendlyName);
        
        //
        // We are also interested in playback volume change notifications as we can handle this as a condition change
        //
        MMDevice.AudioEndpointVolume.OnVolumeNotification += OnVolumeNotification;
    }
    
    private bool _isDisposed = false;
    
    /// <summary>
    /// Raised on every endpoint volume or mute change; the log reports MasterVolumeLevel, which is
    /// in decibels, not the 0 to 1 scalar.
    /// </summary>
    void OnVolumeNotification(AudioVolumeNotificationData data)
    {
        //
        // Output the volume to the log and simply send a ConditionChanged notification
        //
        var level = MMDevice.AudioEndpointVolume.MasterVolumeLevel;
        LogHelper.Logger.LogInformation("Detected volume changed to {Volume} db for {Device}", level, FriendlyName);
        
        // Every notification raises ConditionsChanged, even when the level is unchanged, leaving
        // deduplication to the comparison of Conditions.
        ConditionPublisher.ConditionsChanged(this,EventArgs.Empty);

    }
    
    /// <summary>
    /// Called when the DeviceBase is being disposed so we properly tidy up objects that
    /// may live longer than we do (e.g. any COM object)
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        // The guard keeps unsubscribing and clearing to a single run, but base.Dispose is still
        // called on every call.
        if (!_isDisposed)
        {
            // Unsubscribing before base disposal keeps the endpoint's COM callback from reaching a
            // disposed device.
            MMDevice.AudioEndpointVolume.OnVolumeNotification -= OnVolumeNotification;
            Publishers.Clear();
            _isDisposed = true;
        }
        base.Dispose(disposing);
    }
}
