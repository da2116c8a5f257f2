// Stand-in for Vanara.PInvoke.SensorsApi (the Win32 Sensor API: ISensorManager, ISensor and its
// event sink), which NuGet does not serve here. A sensor exists when $STANDIN_HOME/sensors/<sensor id>.json
// exists, e.g. sensors/020b0000-0000-0000-0000-000000000000.json for the hinge sensor:
// {"CustomValue1": 120, "CustomValue2": 90} (hinge and screen angle). Each change of the file is
// reported to the event sink as a data report (the current reading first, once a sink is set),
// polled at the report interval set on the sensor.
using System.Text.Json;
using Vanara.StandIn;
using static Vanara.PInvoke.Ole32;
using static Vanara.PInvoke.PortableDeviceApi;

namespace Vanara.PInvoke;

public static class SensorsApi
{
    public static class Sensors
    {
        private static readonly Guid Common = new("7F8383EC-D3EC-495C-A8CF-B8BBE85C2920");
        private static readonly Guid Custom = new("b14c764f-07cf-41e8-9d82-ebe3d0776a6f");
        public static readonly PROPERTYKEY SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL = new(Common, 13);
        public static readonly PROPERTYKEY SENSOR_DATA_TYPE_CUSTOM_VALUE1 = new(Custom, 7);
        public static readonly PROPERTYKEY SENSOR_DATA_TYPE_CUSTOM_VALUE2 = new(Custom, 8);
    }

    public enum SensorState
    {
        SENSOR_STATE_READY = 0,
        SENSOR_STATE_NOT_AVAILABLE = 1,
        SENSOR_STATE_NO_DATA = 2,
        SENSOR_STATE_INITIALIZING = 3,
        SENSOR_STATE_ACCESS_DENIED = 4,
        SENSOR_STATE_ERROR = 5
    }

    public interface ISensorEvents
    {
        HRESULT OnStateChanged(ISensor pSensor, SensorState state);
        HRESULT OnDataUpdated(ISensor pSensor, ISensorDataReport pNewData);
        HRESULT OnEvent(ISensor pSensor, in Guid eventID, IPortableDeviceValues pEventData);
        HRESULT OnLeave(in Guid ID);
    }

    public interface ISensorDataReport
    {
        IPortableDeviceValues GetSensorValues(IPortableDeviceKeyCollection pKeys);
    }

    public interface ISensor
    {
        void SetEventSink(ISensorEvents pEvents);
        HRESULT SetProperties(IPortableDeviceValues pProperties, out IPortableDeviceValues ppResults);
    }

    public interface ISensorManager
    {
        ISensor GetSensorByID(ref Guid sensorID);
    }

    public class SensorManager : ISensorManager
    {
        /// <summary>Null when the sensor's state file does not exist.</summary>
        public ISensor GetSensorByID(ref Guid sensorID)
        {
            var path = StandInPoll.PathOf("sensors", $"{sensorID:D}.json");
            return File.Exists(path) ? new FileSensor(sensorID, path) : null!;
        }
    }

    private sealed class FileSensor(Guid id, string path) : ISensor
    {
        private uint _reportIntervalMs = 100;
        private Timer? _watch;

        public void SetEventSink(ISensorEvents pEvents)
        {
            _watch?.Dispose();
            _watch = null;
            if (pEvents is null)
            {
                return;
            }

            _watch = StandInPoll.Watch(path, () => (int)Math.Max(1u, _reportIntervalMs), json =>
            {
                if (json is not null)
                {
                    pEvents.OnDataUpdated(this, new DataReport(json));
                }
            }, reportInitial: true);
        }

        public HRESULT SetProperties(IPortableDeviceValues pProperties, out IPortableDeviceValues ppResults)
        {
            ppResults = new PortableDeviceValues();
            if (pProperties.Values.TryGetValue(Sensors.SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL, out var interval))
            {
                _reportIntervalMs = Convert.ToUInt32(interval);
            }
            return HRESULT.S_OK;
        }
    }

    /// <summary>One reading of the sensor file: "CustomValueN" names map to SENSOR_DATA_TYPE_CUSTOM_VALUEN.</summary>
    private sealed class DataReport(string json) : ISensorDataReport
    {
        public IPortableDeviceValues GetSensorValues(IPortableDeviceKeyCollection pKeys)
        {
            var fields = JsonSerializer.Deserialize<Dictionary<string, int>>(json) ?? [];
            var values = new PortableDeviceValues();
            foreach (var key in pKeys.Keys)
            {
                var name = key == Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE1 ? "CustomValue1"
                    : key == Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE2 ? "CustomValue2" : null;
                if (name is not null && fields.TryGetValue(name, out var v))
                {
                    var k = key;
                    values.SetSignedIntegerValue(ref k, v);
                }
            }
            return values;
        }
    }
}
