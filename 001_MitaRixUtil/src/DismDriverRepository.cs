/*
 * Builds a one-time list of driver packages on the running Windows installation through the DISM
 * API, turning each reported driver into a DriverPackage. Callers only read the list, and it is
 * never refreshed.
 */
using Microsoft.Dism;
using System;
using System.Collections.Generic;

namespace MitaRix.Util
{
    // https://msdn.microsoft.com/en-us/library/windows/hardware/hh852169(v=vs.85).aspx
    class DismDriverRepository : IDriverRepository
    {
        List<DriverPackage> repo = new List<DriverPackage>();

        internal DismDriverRepository()
        {
            DismApi.Initialize(DismLogLevel.LogErrors);

            try
            {
                using (var session = DismApi.OpenOnlineSession())
                {
                    foreach (var driver in DismApi.GetDrivers(session, allDrivers: false))
                    {
                        repo.Add(new DriverPackage(driver.OriginalFileName, driver.ProviderName, driver.PublishedName,
                            driver.Version.ToString(), driver.ClassGuid, driver.ClassName));
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged as information and not thrown, so the list may be empty or
                // only partly filled.
                Program.Log.Information(e.Message);
            }
            finally
            {
                // Runs on every path, pairing the Initialize call above.
                DismApi.Shutdown();
            }
        }

        public List<DriverPackage> GetDrivers()
        {
            return repo;
        }
    }
}
