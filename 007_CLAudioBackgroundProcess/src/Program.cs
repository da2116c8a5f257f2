/*
 * Logs unhandled exceptions, starts the background process and keeps Main alive until the
 * single-instance mediator's wait completes.
 */
using ElteRen.Helper;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;

namespace CLAudioBackgroundProcess;

internal static class Program
{
    private static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
        {
            LogHelper.Logger.LogError("{Sender} threw unhandled exception {Exception}", sender, eventArgs.ExceptionObject.ToString());
        };

        SingleInstanceMediator processMediator = new SingleInstanceMediator(null, null);
        using ClabProcess clabProcess = new();
        // Blocking here keeps the using scope open; when the wait returns, Main exits and the
        // process is disposed.
        processMediator.WaitForSignalAsync(-1).Wait();
    }
}
