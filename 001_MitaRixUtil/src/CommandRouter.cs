/*
 * Picks the command that claims a given name and runs it with the program's arguments and the
 * verbose flag.
 */
using System;
using System.Collections.Generic;

namespace MitaRix.Util
{
    class CommandRouter
    {
        public List<ICommand> Commands { get; private set; }
        private string[] args;
        internal CommandRouter(string[] args)
        {
            this.args = args;
            this.Commands = new CommandFactory(args).Commands;
        }

        /// <summary>
        /// Returns null when no command claims the name.
        /// </summary>
        internal ICommand GetCommand(string commandName)
        {
            foreach (var command in Commands)
            {
                if (command.CanHandle(commandName))
                {
                    return command;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the matched command's Run result. It also returns false when no command claims
        /// the name, so the caller sees the two outcomes the same way.
        /// </summary>
        internal bool Execute(string commandName)
        {
            foreach (var command in Commands)
            {
                if (command.CanHandle(commandName))
                {
                    if (!command.Run(this.args, IsVerbose()))
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only an exact, case-sensitive /v sets verbose; /V does not.
        /// </summary>
        private bool IsVerbose()
        {
            foreach (string arg in this.args)
            {
                if (arg.Equals("/v"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
