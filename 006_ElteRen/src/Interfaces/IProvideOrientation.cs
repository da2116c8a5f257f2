/*
 * Reports sensor and display orientation, each with a settable nullable override and a message
 * string, and raises a separate event when either one changes.
 */
using ElteRen.Models;
using Windows.Devices.Sensors;

namespace ElteRen.Interfaces;

public interface IProvideOrientation : IDisposable
{
  event EventHandler<OrientationEventArgs>? OrientationChanged;
  event EventHandler<DisplayOrientationEventArgs>? DisplayOrientationChanged;

  SimpleOrientation ReportedOrientation { get; }
  SimpleOrientation? OverriddenOrientation { get; set; }
  DisplayOrientation ReportedDisplayOrientation { get; }
  DisplayOrientation? OverriddenDisplayOrientation { get; set; }
  string OrientationMessage { get; }
  string DisplayOrientationMessage { get; }
}
