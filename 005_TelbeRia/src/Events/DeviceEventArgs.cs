namespace TelbeRia.Events;

public class DeviceEventArgs<T>(DeviceEventArgs<T>.Type eventType, T device) : EventArgs
{
    public enum Type
    {
        Add,
        Remove
    }

    public Type EventType { get; } = eventType;
    public T Device { get; } = device;
}
