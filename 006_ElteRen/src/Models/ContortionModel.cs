using System;
using System.Runtime.InteropServices;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
using Vanara.PInvoke;
using static Vanara.PInvoke.Ole32;
using static Vanara.PInvoke.PortableDeviceApi;
using static Vanara.PInvoke.SensorsApi;

namespace ElteRen.Models;

/// <summary>
/// Model to respond to changes in Contortion - needed when only one screen is enabled. The AngleChanged
/// event is enabled when one screen is enabled, ContortionChanged is always on
/// </summary>
public sealed class ContortionModel : ContortionModelBase
{
    /// <summary>
    /// When false, AngleChanged fires only if the NotifyAngleChanges feature toggle is on;
    /// ContortionChanged is unaffected.
    /// </summary>
    private readonly bool _notifyAngleChanges;
    private readonly SensorEventHandler? _sensorEventHandler;
    private readonly ISensor? _sensor;
    private const string HINGE_SENSOR_ID = "020b0000-0000-0000-0000-000000000000";
    /// <summary>
    /// Ranges are inclusive upper bounds: 0 to 5 Closed, 6 to 180 Clamshell, 181 to 355 Tent, above
    /// 355 Tablet.
    /// </summary>
    private const int CLOSED_MAX_ANGLE = 5;
    private const int CLAMSHELL_MAX_ANGLE = 180;
    private const int TENT_MAX_ANGLE = 355;
    /// <summary>
    /// With a delta of 5, moving from 90 to 95 is not logged but 90 to 96 is; the model still
    /// updates in both cases.
    /// </summary>
    private const int ANGLE_LOGGING_DELTA = 5;
    private const string SENSOR_PROPERTY_COMMON_GUID = "7F8383EC-D3EC-495C-A8CF-B8BBE85C2920";
    private const uint SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL_PID = 13u;
    private const uint SENSOR_PROPERTY_SENSITIVITY_PID = 14u;
    /// <summary>
    /// Requested report interval in milliseconds; the sensor may not honour it, and failure is only
    /// logged.
    /// </summary>
    private const uint SENSOR_REPORT_INTERVAL = 50u;
    private const uint SENSOR_SENSITIVITY = 1u;
    
    public override string ContortionMessage => 
        _sensor is not null ? $"{ReportedContortion}, Hinge: {HingeAngle}, Screen: {ScreenAngle}" : $"No sensor. Pretending contortion is {ReportedContortion}";

    public ContortionModel(bool notifyAngleChanges) : this()
    {
        _notifyAngleChanges = notifyAngleChanges;
    }
    
    /// <summary>
    /// If no sensor is found or setup throws, the model keeps its defaults of Clamshell and 90
    /// degrees and never raises events.
    /// </summary>
    private ContortionModel()
    {
        _notifyAngleChanges = true;
        try
        {
            Vanara.PInvoke.SensorsApi.ISensorManager sensorManager = (Vanara.PInvoke.SensorsApi.ISensorManager)new Vanara.PInvoke.SensorsApi.SensorManager();
            Guid guid = new(HINGE_SENSOR_ID);
            // The sink is registered before properties are set, so data can arrive while the
            // report interval is still the default.
            _sensor = sensorManager.GetSensorByID(ref guid);
            if (_sensor is null)
            {
                return; // no sensor found
            }
            // Instantiate a new Sensor event handler
            _sensorEventHandler = new SensorEventHandler(this);
            // Register for sensor events by providing an event sink (callback).
            _sensor.SetEventSink(_sensorEventHandler);
            // Prepare target sensor property values to request a report interval of 50ms and a sensitivity.
            IPortableDeviceValues sensorPropertyValues = (IPortableDeviceValues)new PortableDeviceValues();
            SetSensorReportInterval(sensorPropertyValues);
            SetSensorSensitivity(sensorPropertyValues);
            // Set the requested properties on the sensor.
            HRESULT result = _sensor.SetProperties(sensorPropertyValues, out _);
            if (result != HRESULT.S_OK)
            {
                // Error setting properties on Sensor.
                LogHelper.Logger.LogError($"Unable to set sensor properties, HR = {result}");
            }
        }
        catch(Exception e)
        {
            LogHelper.Logger.LogError($"exception using sensor manager {e}");
        }
    }
    
    /// <summary>
    /// Sets the unsigned integer SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL_PID property value in the passed in sensorPropertyValues structure.
    /// </summary>
    /// <param name="sensorPropertyValues">
    /// SensorPropertyValues structure to set the SensorReportInterval value on.
    /// </param>
    private static void SetSensorReportInterval(IPortableDeviceValues sensorPropertyValues)
    {
        PROPERTYKEY propertyKey = new(new Guid(SENSOR_PROPERTY_COMMON_GUID),
            SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL_PID);
        sensorPropertyValues.SetUnsignedIntegerValue(ref propertyKey, SENSOR_REPORT_INTERVAL);
    }

    /// <summary>
    /// Sets the SENSOR_PROPERTY_SENSITIVITY property value in the SensorPropertyValues structure passed
    /// in to sensitive mode.
    /// </summary>
    /// <param name="sensorPropertyValues">
    /// SensorPropertyValues structure to set the SensorSensitivity value on.
    /// </param>
    private static void SetSensorSensitivity(IPortableDeviceValues sensorPropertyValues)
    {
        PROPERTYKEY valueType = new(new Guid(SENSOR_PROPERTY_COMMON_GUID),
            SENSOR_PROPERTY_SENSITIVITY_PID);
        IPortableDeviceValues sensitivity = (IPortableDeviceValues)new PortableDeviceValues();
        // Sensitivity is passed as a nested value collection keyed by data field, wrapped as an
        // IUnknown under the sensitivity property.
        PROPERTYKEY sensitivityType = Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE1;
        sensitivity.SetUnsignedIntegerValue(ref sensitivityType, SENSOR_SENSITIVITY);
        sensorPropertyValues.SetIUnknownValue(ref valueType, sensitivity);
    }
    
    /// <summary>
    /// Handles new data reported to the hinge angle sensor event sink.
    /// </summary>
    /// <param name="newData">
    /// Sensor Data reported by the sensor.
    /// </param>
    private void ProcessNewData(ISensorDataReport? newData)
    {
        if (newData is null )
        {
            return;
        }
        // Hinge and screen angles are read from the two custom value fields of the report.
        IPortableDeviceKeyCollection keyCollection = (IPortableDeviceKeyCollection)new PortableDeviceKeyCollection();
        keyCollection.Add(Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE1);  // Hinge Angle
        keyCollection.Add(Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE2);  // Screen Angle

        IPortableDeviceValues values = newData.GetSensorValues(keyCollection);
        var newHingeAngle = values.GetSignedIntegerValue(Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE1);
        var newScreenAngle = values.GetSignedIntegerValue(Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE2);
        
        //
        // Quick check - if they are the same as last time, get outta here
        //
        if (newHingeAngle == HingeAngle && newScreenAngle == ScreenAngle )
        {
            return;
        }
        //
        // Only log if the change is more than 5 degrees
        //
        if (Math.Abs(newHingeAngle - HingeAngle) > ANGLE_LOGGING_DELTA ||
            Math.Abs(newScreenAngle - ScreenAngle) > ANGLE_LOGGING_DELTA )      
        {
            LogHelper.Logger.LogInformation(
                $"New angles detected: Hinge {newHingeAngle}, Screen {newScreenAngle}");
        }
        
        HingeAngle = newHingeAngle;
        ScreenAngle = newScreenAngle;

        var contortion = GetContortion(newHingeAngle);
        // Compared against the sensor-derived contortion, not the reported one, so an override
        // does not hide a real hinge change.
        var contortionChanged = SourceModelContortion != contortion;
        var sendContortionChangedEvenIfNotNeeded = FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.NotifyAngleChanges);
        // AngleChanged fires before ContortionChanged, so listeners get the new angles before the
        // new contortion.
        if (_notifyAngleChanges || sendContortionChangedEvenIfNotNeeded)
        {
            InvokeAngleChanged();
        }
        if (contortionChanged)
        {
            SourceModelContortion = contortion;
            LogHelper.Logger.LogInformation($"Contortion changed: {SourceModelContortion}");
            InvokeContortionChanged();
        }
    }

    /// <summary>
    /// Gets the Contortion based on the angle. Extracted here as it's private in the dll
    /// </summary>
    /// <param name="hingeAngle">
    /// Hinge angle in degrees, 0-360
    /// </param>
    /// <returns></returns>
    private static Contortion GetContortion(int hingeAngle)
    {
        // Checks run in ascending order, so each bound applies only to angles above the previous
        // one.
        if (hingeAngle <= CLOSED_MAX_ANGLE)
        {
            return Contortion.Closed;
        }
        if (hingeAngle <= CLAMSHELL_MAX_ANGLE)
        {
            return Contortion.Clamshell;
        }
        if (hingeAngle <= TENT_MAX_ANGLE)
        {
            return Contortion.Tent;
        }
        return Contortion.Tablet;
    }
    
    protected override void OnDispose()
    {
        // Clearing the sink stops callbacks into this object; nothing is done when no sensor was
        // found.
        _sensor?.SetEventSink(null!);
    }
    
    /// <summary>
    /// Class implementing ISensorEvents for this Sensor.
    /// Used for the hinge angle sensor event sink -- Hidden.SensorDriver.HingeAngle.{0058ab57-b709-4e23-b29c-57d6c39de092}
    /// </summary>
    private sealed class SensorEventHandler : ISensorEvents
    {
        private readonly ContortionModel _model;
    
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="model"></param>
        public SensorEventHandler(ContortionModel model)
        {
            _model = model;
        }

        public HRESULT OnStateChanged(ISensor pSensor, SensorState state)
        {
            return HRESULT.S_OK;
        }

        public HRESULT OnDataUpdated(ISensor pSensor, ISensorDataReport? pNewData)
        {
            _model.ProcessNewData(pNewData);
            if (pNewData is not null)
            {
                // The report is released right after processing so COM objects do not build up at
                // the 50 ms report rate.
                Marshal.ReleaseComObject(pNewData);
            }
            return HRESULT.S_OK;
        }

        /// <summary>
        /// The explicit interface members forward to the public ones so both paths behave the same.
        /// </summary>
        HRESULT ISensorEvents.OnEvent(ISensor pSensor, in Guid eventID, IPortableDeviceValues? pEventData)
        {
            return OnEvent(pSensor, in eventID, pEventData);
        }

        public HRESULT OnEvent(ISensor pSensor, in Guid eventID, IPortableDeviceValues? pEventData)
        {
            return HRESULT.S_OK;
        }

        HRESULT ISensorEvents.OnLeave(in Guid id)
        {
            return OnLeave(in id);
        }

        public HRESULT OnLeave(in Guid ID)
        {
            return HRESULT.S_OK;
        }
    }
}
