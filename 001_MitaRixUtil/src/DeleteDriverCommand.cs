/*
 * Deletes driver packages chosen by the shared filter options. It lists the matches and asks for a
 * single-key confirmation unless /quiet or /q was given. It then calls DeleteDriver on each
 * package and passes the /force switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MitaRix.Util
{
    class DeleteDriverCommand : CommandBase
    {
        public override string Name
        {
            get
            {
                return "Delete Driver";
            }
        }

        public override string Description
        {
            get
            {
                return @"  /delete-driver or /d

  /delete-driver [/file:oem#.inf] [/provider:xxx] [/version:xxxx] [/classname:xxxx] [/classguid:xxxx] [/uninstall] [/force]

    Delete driver package from the driver store and the INF folder
      /uninstall - uninstall driver package from any devices using it.
      /force - delete driver package even when it is in use by devices.

Examples:

    /delete-driver /file:oem38.inf /uninstall /force (deletes the oem38.inf driver)
    /d /provider:intel /classname:extension (deletes all extension drivers from intel)
    /d /file:brinovel-hda.inf /version:1.0.2.8 (deletes a specific version Brinovel driver)";
            }
        }
        
        internal DeleteDriverCommand(string[] args) : base(args)
        {
        }

        public override List<string> GetSupportedCommands()
        {
            return new List<string> { "/delete-driver", "/d" };
        }

        public override bool RunInternal()
        {
            bool uninstall = HasSwitch("/uninstall");
            bool force = HasSwitch("/force");
            Program.Log.Information($"Should uninstall? {uninstall}");
            Program.Log.Information($"Should force? {force}\r\n");
            // With no filter options, every package the store returns is selected, so a bare /d
            // offers to delete all of them.
            List<DriverPackage> drivers = GetFilteredDrivers(InfName, ProviderName, Version, ClassName, ClassGuid);
            // Sorted by the full original path; both the listing and the deletions follow this
            // order.
            drivers = drivers.OrderBy(p => p.OriginalFilename).ToList();
            foreach (DriverPackage driver in drivers)
            {
                Program.Log.Information(Path.GetFileName(driver.OriginalFilename) + ", " + driver.PublishedName + ", " + driver.Version + ", " + driver.ProviderName);
            }
            // Finding no match is not treated as an error.
            if (drivers.Count == 0)
            {
                Program.Log.Information("No drivers found!");
                return true;
            }

            Program.Log.Information($"\r\nGoing to delete {drivers.Count} drivers");
            if (!Quiet)
            {
                Program.Log.Information("\r\nProceed? [y|N]:");
                // ReadKey(true) takes one key without echoing it. Only y or Y goes on; any other
                // key, Enter included, aborts and still returns true.
                ConsoleKeyInfo info = Console.ReadKey(true);
                if (info.KeyChar != 'y' && info.KeyChar != 'Y')
                {
                    Program.Log.Information("Command aborted");
                    return true;
                }
            }
            foreach (DriverPackage driver in drivers)
            {
                // The outcome of each deletion is not checked, so the command returns true
                // whatever happened.
                driver.DeleteDriver(force);
            }
            return true;
        }
    }
}
