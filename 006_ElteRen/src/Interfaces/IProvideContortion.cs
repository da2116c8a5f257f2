/*
 * Reports device contortion plus hinge and screen angles, lets callers override the reported
 * contortion, and raises events when contortion or angles change.
 */
using ElteRen.Models;
using Windows.Devices.Sensors;

namespace ElteRen.Interfaces;

public interface IProvideContortion : IDisposable
{
  public int HingeAngle { get; }
  public int ScreenAngle { get; }
  public Contortion ReportedContortion { get; }
  public Contortion? OverriddenContortion { get; set; }
  public string ContortionMessage { get; }
  event EventHandler<ContortionEventArgs> ContortionChanged;
  event EventHandler<ContortionEventArgs> AngleChanged;
}
