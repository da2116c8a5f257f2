/*
 * Carries the display orientation value that goes with a display orientation change event.
 */
using System;

namespace ElteRen.Models;

public class DisplayOrientationEventArgs : EventArgs
{
    public DisplayOrientation Orientation { get; }

    public DisplayOrientationEventArgs(DisplayOrientation orientation)
    {
        Orientation = orientation;
    }
}
