/*
 * Adds INF driver packages, named by a path or a wildcard, to the driver store one package at a
 * time. FolderDriverRepository expands the second argument into DriverPackage objects. The
 * /install and /force switches are handed to each package's AddDriver call. A failing package is
 * logged with its code and a severity, and the loop moves on to the next package.
 */
using System;
using System.Collections.Generic;

namespace MitaRix.Util
{
    class AddDriverCommand : CommandBase
    {
        FolderDriverRepository repository;

        public override string Name
        {
            get
            {
                return "Add Driver";
            }
        }

        public override string Description
        {
            get
            {
                return "  /add-driver <filename.inf | *.inf> [/install]\r\n\r\n    Add driver package(s) into the driver store.\r\n      /install - install/update drivers on any matching devices.\r\n\r\n    Examples:\r\n      Add driver package:\r\n        csutil /add-driver x:\\driver.inf\r\n      Add multiple driver packages:\r\n        csutil /add-driver c:\\oem\\*.inf\r\n      Add and install driver package:\r\n        csutil /add-driver device.inf /install";
            }
        }
        
        internal AddDriverCommand(string[] args) : base(args)
        {
        }

        public override List<string> GetSupportedCommands()
        {
            return new List<string> { "/add-driver", "/a" };
        }

        public override bool RunInternal()
        {
            // Arguments[1] is taken as the INF path or wildcard pattern. With no second argument
            // the command's usage is shown.
            if (Arguments.Length < 2)
            {
                Console.WriteLine(Description);
                return false;
            }
            // The path is read by position, so a switch placed second, as in /add-driver /install
            // x.inf, would be handed to the repository as the path.
            repository = new FolderDriverRepository(Arguments[1]);
            List<DriverPackage> drivers = repository.GetDrivers();
            // Both switches must equal a whole argument, ignoring case, so /INSTALL counts but
            // /install:yes does not.
            bool install = HasSwitch("/install");
            bool force = HasSwitch("/force");
            Program.Log.Information($"Should also install? {install}");
            Program.Log.Information($"Force? {force}");
            Program.Log.Information($"Going to process {drivers.Count} files...");
            foreach (var driver in drivers)
            {
                uint ret = driver.AddDriver(install, force);
                // Any code other than OK counts as a failure. The command still returns true at
                // the end, even when every package failed.
                if (ret != (uint)ReturnCode.OK)
                {
                    // The severity only changes the log text; a fatal code does not stop the loop.
                    string severity = DriverHelper.IsFatalError(ret) ? "FATAL" : "NON-FATAL";
                    Program.Log.Error($"({severity}): {ret} - {DriverHelper.GetFriendlyErrorMessage(ret)}");
                    continue;
                }
                Program.Log.Information($"OK ({ret}, reboot: {driver.RequiresReboot}) - {driver.PublishedName}");
            }
            return true;
        }
    }
}
