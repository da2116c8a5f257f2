/*
 * Lists the driver-store packages that match the shared filter options, one line per package
 * sorted by file name, and then prints the count. Nothing in the store is changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MitaRix.Util
{
    class SearchCommand : CommandBase
    {
        public override string Name
        {
            get
            {
                return "Search";
            }
        }

        public override string Description
        {
            get
            {
                return @" /search [/file:infname] [/provider:providerName] [/version:version] [/classname:classname] [/classguid:classguid] 

    Searches for drivers matching the provider parameters. 

    /search /file:cshda.inf /provider:brinovel
    /s /provider:intel
    /s /classname:system
    /s /file:cshda.inf /version:1.2.0";
            }
        }

        internal SearchCommand(string[] args)
            : base(args)
        {
        }
        public override bool RunInternal()
        {
            // Every filter is optional; with none given, every package is listed.
            List<DriverPackage> drivers = GetFilteredDrivers(InfName, ProviderName, Version, ClassName, ClassGuid);
            Program.Log.Information("");
            // Orders by the file name alone, so packages with the same INF name from different
            // folders sit next to each other.
            drivers = drivers.OrderBy(p => Path.GetFileName(p.OriginalFilename)).ToList();
            foreach (DriverPackage driver in drivers)
            {
                Program.Log.Information(Path.GetFileName(driver.OriginalFilename) + " (" + driver.PublishedName + "), " + driver.Version + ", " + driver.ProviderName + ", " + driver.ClassName + " (" + driver.ClassGuid + ")");
            }

            // Returns true even when nothing matched; a count of zero is the only sign of that.
            Program.Log.Information($"\r\nTotal drivers found: {drivers.Count}");
            return true;
        }

        public override List<string> GetSupportedCommands()
        {
            return new List<string> { "/search", "/s" };
        }
    }
}
