using System.Collections.Generic;

namespace MitaRix.Util
{
    /// <summary>
    /// A source of driver packages: INF files in a folder or the packages in the driver store.
    /// </summary>
    interface IDriverRepository
    {
        List<DriverPackage> GetDrivers();
    }
}
