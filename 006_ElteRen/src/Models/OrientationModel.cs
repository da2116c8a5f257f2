/*
 * Tracks the device's physical orientation from the default simple orientation sensor and its
 * display orientation from system display settings. Each is stored as the base class's source
 * value, and the matching base event is raised when it changes. When a sensor exists it sets the
 * starting orientation and pushes later changes. Display orientation is read once here and read
 * again on each display settings change. The display settings subscription runs on a background
 * task, and disposal chains the unsubscription after that task so it cannot run first.
 */
using System;
using System.Threading.Tasks;
using ElteRen.Helper;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Windows.Devices.Sensors;

namespace ElteRen.Models;

/// <summary>
/// This class simply monitors the SimpleOrientationSensor and sends messages when the orientation changes
/// </summary>
public sealed class OrientationModel : OrientationModelBase
{
    private readonly SimpleOrientationSensor? _simpleOrientationSensor;
    private readonly Task _displaySettingsSubscribed;
    
    public override string OrientationMessage => _simpleOrientationSensor is not null ? 
        $"{ReportedOrientation}" : $"No sensor. Pretending orientation is {ReportedOrientation}";
    public override string DisplayOrientationMessage => $"{ReportedDisplayOrientation}";
    
    public OrientationModel()
    {
        // Without a sensor, SourceModelOrientation keeps its default and the message says it is
        // pretending.
        _simpleOrientationSensor = SimpleOrientationSensor.GetDefault();
        if (_simpleOrientationSensor is not null)
        {
            _simpleOrientationSensor.OrientationChanged += SimpleOrientationSensorOnOrientationChanged;
            SourceModelOrientation = _simpleOrientationSensor.GetCurrentOrientation();
        }
        SourceModelDisplayOrientation = DisplayOrientationHelper.GetDisplayOrientation();

        _displaySettingsSubscribed = Task.Run(() =>
        {
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        });
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        var displayOrientation = DisplayOrientationHelper.GetDisplayOrientation();
        // A display settings change that leaves the orientation the same raises no event.
        if (displayOrientation == SourceModelDisplayOrientation)
        {
            return;
        }
        SourceModelDisplayOrientation = displayOrientation;
        LogHelper.Logger.LogInformation("Display Orientation changed: {Orientation}", SourceModelDisplayOrientation);
        InvokeDisplayOrientationChanged();
    }
    
    private void SimpleOrientationSensorOnOrientationChanged(SimpleOrientationSensor sender, SimpleOrientationSensorOrientationChangedEventArgs args)
    {
        // No comparison is made here, so every sensor notification raises OrientationChanged.
        SourceModelOrientation = args.Orientation;
        LogHelper.Logger.LogInformation("Orientation changed: {Orientation}", SourceModelOrientation);
        InvokeOrientationChanged();
    }
    
    protected override void OnDispose()
    {
        //
        // Stop listening for orientation change events
        //
        if (_simpleOrientationSensor is not null)
        {
            _simpleOrientationSensor.OrientationChanged -= SimpleOrientationSensorOnOrientationChanged;
        }
        // Unsubscribing also runs on a task, after the subscribing one, so a display change may
        // still reach the handler shortly after disposal.
        _displaySettingsSubscribed.ContinueWith(_ =>
        {
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        });
    }
}
