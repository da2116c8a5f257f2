// Stand-in for Vanara.PInvoke.PortableDeviceApi (the IPortableDeviceValues and
// IPortableDeviceKeyCollection property bags the sensor API uses), which NuGet does not serve here.
// Plain in-memory bags keyed by PROPERTYKEY.
using static Vanara.PInvoke.Ole32;

namespace Vanara.PInvoke;

public static class PortableDeviceApi
{
    public interface IPortableDeviceValues
    {
        void SetUnsignedIntegerValue(ref PROPERTYKEY key, uint Value);
        void SetSignedIntegerValue(ref PROPERTYKEY key, int Value);
        void SetIUnknownValue(ref PROPERTYKEY key, object pValue);
        int GetSignedIntegerValue(PROPERTYKEY key);
        IReadOnlyDictionary<PROPERTYKEY, object> Values { get; }
    }

    public interface IPortableDeviceKeyCollection
    {
        void Add(PROPERTYKEY Key);
        IReadOnlyList<PROPERTYKEY> Keys { get; }
    }

    public class PortableDeviceValues : IPortableDeviceValues
    {
        private readonly Dictionary<PROPERTYKEY, object> _values = new();
        public IReadOnlyDictionary<PROPERTYKEY, object> Values => _values;
        public void SetUnsignedIntegerValue(ref PROPERTYKEY key, uint Value) => _values[key] = Value;
        public void SetSignedIntegerValue(ref PROPERTYKEY key, int Value) => _values[key] = Value;
        public void SetIUnknownValue(ref PROPERTYKEY key, object pValue) => _values[key] = pValue;
        // A missing key fails as the real bag's HRESULT_FROM_WIN32(ERROR_NOT_FOUND) does.
        public int GetSignedIntegerValue(PROPERTYKEY key) => Convert.ToInt32(_values.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException(key.ToString()));
    }

    public class PortableDeviceKeyCollection : IPortableDeviceKeyCollection
    {
        private readonly List<PROPERTYKEY> _keys = [];
        public IReadOnlyList<PROPERTYKEY> Keys => _keys;
        public void Add(PROPERTYKEY Key) => _keys.Add(Key);
    }
}
