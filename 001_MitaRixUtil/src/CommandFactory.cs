/*
 * Builds one instance of each command over the same argument array. CommandRouter checks this list
 * in order, so if two commands claimed the same name, the one added earlier would win.
 */
using System.Collections.Generic;

namespace MitaRix.Util
{
    class CommandFactory
    {
        List<ICommand> commands = null;
        internal CommandFactory(string [] args)
        {
            commands = new List<ICommand>();
            commands.Add(new AddDriverCommand(args));
            commands.Add(new DeleteDriverCommand(args));
            commands.Add(new ZipLogsCommand(args));
            commands.Add(new SearchCommand(args));
            commands.Add(new TorritixCleanupCommand(args));
        }
        internal List<ICommand> Commands
        {
            get
            {
                return commands;
            }
        }
    }
}
