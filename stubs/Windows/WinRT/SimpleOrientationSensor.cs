// Stand-in for WinRT Windows.Devices.Sensors.SimpleOrientationSensor on a non-Windows build.
// The sensor exists when $STANDIN_HOME/sensors/orientation.txt exists; the file holds a
// SimpleOrientation name (NotRotated, Rotated90DegreesCounterclockwise, Rotated180DegreesCounterclockwise,
// Rotated270DegreesCounterclockwise, Faceup, Facedown). Each change of it raises OrientationChanged.
using Windows.Foundation;

namespace Windows.Devices.Sensors;

public enum SimpleOrientation
{
    NotRotated = 0,
    Rotated90DegreesCounterclockwise = 1,
    Rotated180DegreesCounterclockwise = 2,
    Rotated270DegreesCounterclockwise = 3,
    Faceup = 4,
    Facedown = 5
}

public sealed class SimpleOrientationSensorOrientationChangedEventArgs
{
    internal SimpleOrientationSensorOrientationChangedEventArgs(SimpleOrientation orientation)
    {
        Orientation = orientation;
        Timestamp = DateTimeOffset.Now;
    }

    public SimpleOrientation Orientation { get; }
    public DateTimeOffset Timestamp { get; }
}

public sealed class SimpleOrientationSensor
{
    private static readonly object Gate = new();
    private static SimpleOrientationSensor? _default;
    private readonly string _path;
    private SimpleOrientation _last;
    private TypedEventHandler<SimpleOrientationSensor, SimpleOrientationSensorOrientationChangedEventArgs>? _changed;
    private Timer? _poll;

    private SimpleOrientationSensor(string path)
    {
        _path = path;
        _last = GetCurrentOrientation();
    }

    /// <summary>Null when this machine has no orientation sensor (no state file).</summary>
    public static SimpleOrientationSensor? GetDefault()
    {
        var path = StandIn.StandInHome.PathOf("sensors", "orientation.txt");
        lock (Gate)
        {
            if (!File.Exists(path)) return null;
            if (_default?._path != path) _default = new SimpleOrientationSensor(path);
            return _default;
        }
    }

    public SimpleOrientation GetCurrentOrientation()
    {
        try
        {
            return Enum.TryParse(File.ReadAllText(_path).Trim(), true, out SimpleOrientation o) ? o : _last;
        }
        catch (IOException)
        {
            return _last;
        }
    }

    public event TypedEventHandler<SimpleOrientationSensor, SimpleOrientationSensorOrientationChangedEventArgs> OrientationChanged
    {
        add
        {
            lock (Gate)
            {
                _changed += value;
                // This stub finds changes by reading the file every 100 ms, unlike the WinRT
                // sensor, which reports them itself. A change undone between two reads raises no
                // event.
                _poll ??= new Timer(_ => Poll(), null, 100, 100);
            }
        }
        remove
        {
            lock (Gate)
            {
                _changed -= value;
                if (_changed is null)
                {
                    _poll?.Dispose();
                    _poll = null;
                }
            }
        }
    }

    private void Poll()
    {
        var now = GetCurrentOrientation();
        if (now == _last) return;
        _last = now;
        _changed?.Invoke(this, new SimpleOrientationSensorOrientationChangedEventArgs(now));
    }
}
