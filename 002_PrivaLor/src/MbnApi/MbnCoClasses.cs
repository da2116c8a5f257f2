using System;
using System.Runtime.InteropServices;

namespace MbnApi
{

    /// <summary>
    /// Coclass interfaces: `new MbnInterfaceManager()` creates the platform object registered
    /// under the CLSID of the class named in CoClass, and the result is cast by QueryInterface.
    /// </summary>
    [ComImport]
    [Guid("DCBBBAB6-201B-4BBB-AAEE-338E368AF6FA")]
    [CoClass(typeof(MbnInterfaceManagerClass))]
    public interface MbnInterfaceManager : IMbnInterfaceManager
    {
    }

    [ComImport]
    [Guid("BDFEE05B-4418-11DD-90ED-001C257CCFF1")]
    [ClassInterface(ClassInterfaceType.None)]
    public class MbnInterfaceManagerClass
    {
    }

    [ComImport]
    [Guid("20A26258-6811-4478-AC1D-13324E45E41C")]
    [CoClass(typeof(MbnDeviceServicesManagerClass))]
    public interface MbnDeviceServicesManager : IMbnDeviceServicesManager
    {
    }

    [ComImport]
    [Guid("2269DAA3-2A9F-4165-A501-CE00A6F7A75B")]
    [ClassInterface(ClassInterfaceType.None)]
    public class MbnDeviceServicesManagerClass
    {
    }

    [ComImport]
    [Guid("DCBBBAB6-201D-4BBB-AAEE-338E368AF6FA")]
    [CoClass(typeof(MbnConnectionManagerClass))]
    public interface MbnConnectionManager : IMbnConnectionManager
    {
    }

    [ComImport]
    [Guid("BDFEE05C-4418-11DD-90ED-001C257CCFF1")]
    [ClassInterface(ClassInterfaceType.None)]
    public class MbnConnectionManagerClass
    {
    }

}
