using System;
using System.IO;

namespace MitaRix.Util
{
    class Program
    {
        /// <summary>
        /// The log every command writes to, opened by Main as %TEMP%\yyyyMMdd-HHmmss-fff-csutil.log,
        /// which is where zip-logs collects it from.
        /// </summary>
        internal static Logger Log;
        internal static bool ShouldLog = true;
        internal static bool RunFromBundle = false;

        static int Main(string[] args)
        {
            int ret = (int)ReturnCode.OK;
            Log = new Logger(Path.Combine(Path.GetTempPath(), DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-csutil.log"));
            CommandRouter router = new CommandRouter(args);
            ICommand command = args.Length > 0 ? router.GetCommand(args[0]) : null;
            if (command == null)
            {
                // No or no known command: usage from the commands' names and descriptions.
                Console.WriteLine("Usage: csutil <command> [filters] [/quiet|/q] [/v]");
                foreach (ICommand c in router.Commands)
                {
                    Console.WriteLine();
                    Console.WriteLine(c.Name + ":");
                    Console.WriteLine(c.Description);
                }
            }
            else
            {
                router.Execute(args[0]);
                ret = command.GetReturnCode();
            }
            Log.Close();
            return ret;
        }
    }
}
