/*
 * Carries the simple orientation value that goes with an orientation change notification from the
 * orientation model.
 */
using System;
using Windows.Devices.Sensors;

namespace ElteRen.Models;

public class OrientationEventArgs : EventArgs
{
    public SimpleOrientation Orientation { get; }

    public OrientationEventArgs(SimpleOrientation orientation)
    {
        Orientation = orientation;
    }
}
