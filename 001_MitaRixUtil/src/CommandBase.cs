/*
 * Shared base for the utility's commands. The constructor keeps the raw argument array. Run parses
 * the common /file:, /provider:, /version:, /classname:, /classguid: and /quiet options from that
 * array, then calls the subclass's RunInternal. Subclasses read the parsed properties and can pass
 * them to GetFilteredDrivers, which narrows the driver-store list to packages that match every
 * given filter. A subclass may set returnCode, which GetReturnCode reports apart from Run's
 * boolean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MitaRix.Util
{
    abstract class CommandBase : ICommand
    {
        /// <summary>
        /// Starts as OK and stays so unless RunInternal changes it; callers read it through
        /// GetReturnCode after Run.
        /// </summary>
        internal int returnCode = (int)ReturnCode.OK;
        public abstract List<string> GetSupportedCommands();
        internal string[] Arguments { get; private set; }
        internal bool Verbose { get; private set; }
        public abstract string Name
        {
            get;
        }

        public abstract string Description
        {
            get;
        }

        internal string InfName { get; private set; }
        internal string ProviderName { get; private set; }
        internal string Version { get; private set; }
        internal string ClassName { get; private set; }
        internal string ClassGuid { get; private set; }

        internal bool Quiet { get; private set; }

        internal CommandBase(string[] args)
        {
            Arguments = args;
        }

        /// <summary>
        /// The parsed properties stay null until this runs, so RunInternal must be entered only
        /// through Run. The args parameter is not read; parsing uses the array given to the
        /// constructor.
        /// </summary>
        public bool Run(string[] args, bool verbose)
        {
            this.Verbose = verbose;

            InfName = GetParameterValue("/file:");
            ProviderName = GetParameterValue("/provider:");
            Version = GetParameterValue("/version:");
            ClassName = GetParameterValue("/classname:");
            ClassGuid = GetParameterValue("/classguid:");
            Quiet = HasSwitch("/quiet") || HasSwitch("/q");
            return RunInternal();
        }

        public abstract bool RunInternal();

        /// <summary>
        /// List.Contains compares ordinally, so /A does not match a command that lists /a.
        /// </summary>
        bool ICommand.CanHandle(string commandName)
        {
            return GetSupportedCommands().Contains(commandName);
        }

        /// <summary>
        /// Returns the rest of the first argument whose start matches param, ignoring case, and
        /// keeps that rest's original casing. With param /version:, the argument /Version:1.2 gives
        /// 1.2. Returns null when no argument matches.
        /// </summary>
        internal string GetParameterValue(string param)
        {
            foreach (string arg in this.Arguments)
            {
                if (arg.ToLowerInvariant().StartsWith(param.ToLowerInvariant()))
                {
                    return arg.Substring(param.Length);
                }
            }

            return null;
        }
        /// <summary>
        /// Matches only a whole argument, ignoring case, so /QUIET counts but /quiet:1 does not.
        /// </summary>
        internal bool HasSwitch(string switchName)
        {
            foreach (string arg in this.Arguments)
            {
                if (arg.Equals(switchName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        protected virtual List<DriverPackage> GetFilteredDrivers(string infName = null, string providerName = null, string version = null, string className = null, string classGuid = null)
        {
            List<DriverPackage> drivers = DriverHelper.GetDriversUsingDism();
            if (infName != null)
            {
                drivers = drivers.Where(p => string.Equals(Path.GetFileName(p.OriginalFilename), infName, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (providerName != null)
            {
                drivers = drivers.Where(p => p.ProviderName.Contains(providerName, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (version != null)
            {
                drivers = drivers.Where(p => p.Version.StartsWith(version, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (className != null)
            {
                drivers = drivers.Where(p => string.Equals(p.ClassName, className, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (classGuid != null)
            {
                drivers = drivers.Where(p => string.Equals(p.ClassGuid, classGuid, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return drivers;
        }
        public int GetReturnCode()
        {
            return returnCode;
        }
    }
}
