using System;

namespace ElteRen.Models;

/// <summary>
/// Event args from contortion's AngleChanged and ContortionChanged events
/// </summary>
public class ContortionEventArgs : EventArgs
{
    /// <summary>
    /// Contortion is the reported value, which may be an override rather than one derived from
    /// HingeAngle.
    /// </summary>
    public Contortion Contortion { get; }
    public int ScreenAngle { get; }
    public int HingeAngle { get; }

    public ContortionEventArgs(
        Contortion contortion, 
        int screenAngle, 
        int hingeAngle)
    {
        Contortion = contortion;
        ScreenAngle = screenAngle;
        HingeAngle = hingeAngle;
    }
}
