namespace MitaRix.Util
{
    /// <summary>
    /// A command the router can pick by name and run over the program's arguments.
    /// </summary>
    interface ICommand
    {
        string Name
        {
            get;
        }

        string Description
        {
            get;
        }

        bool CanHandle(string commandName);

        bool Run(string[] args, bool verbose);

        int GetReturnCode();
    }
}
