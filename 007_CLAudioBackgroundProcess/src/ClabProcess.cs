/*
 * Starts the background host and then runs two startup states in order through a state executor: a
 * configurable delay, then creation of the source model manager. Services are registered with the
 * host before the states are launched. Both states share one cancellation source, and Dispose
 * triggers it, so disposal stops a pending delay or keeps the manager from being created.
 */
using ElteRen.Models;
using ElraBex.Helper;

namespace CLAudioBackgroundProcess
{
    /// <summary>
    /// Hosts the background startup sequence; disposing it stops the source model manager if the
    /// secondary state has already created it, and otherwise cancels the states still to run.
    /// </summary>
    public sealed class ClabProcess : IDisposable
    {
        private enum StartupStates { Hibernation, Secondary }
        private SourceModelManager? _sourceModelManager;
        private readonly CancellationTokenSource _startupCancellation = new();

        /// <summary>
        /// Read once, when the type is first used; a value of zero makes the hibernation state
        /// finish at once.
        /// </summary>
        private static int STARTUP_HIBERNATION_TIME_SECS = FeatureToggles.GetValueInt(FeatureToggles.Feature.StartupHibernationSecs, 0, false);

        public ClabProcess()
        {
            var appBasePath = Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location)?.FullName;
            HostHelper.Initialize(
                (hostContext, services) =>
                {
                    SourceModelManager.AddServicesToHost(hostContext, services, true);
                }, appBasePath);
            RunStartupStates();
        }

        public void Dispose()
        {
            // Cancelling first stops a running delay, because Wait(ct) throws once the token is
            // cancelled, and makes the secondary state throw before it creates a manager.
            _startupCancellation.Cancel();
            _sourceModelManager?.Dispose();
        }

        private void RunStartupStates()
        {
            StateAction<StartupStates> hibernationState = new(
                StartupStates.Hibernation,
                ct => Task.Delay(TimeSpan.FromSeconds(STARTUP_HIBERNATION_TIME_SECS), ct).Wait(ct),
                true);

            StateAction<StartupStates> secondaryState = new(
                StartupStates.Secondary,
                RunSecondaryAction,
                true);

            // The result of RunAsync is not awaited, so the constructor returns while the states
            // are still running.
            new StateExecutor<StartupStates>(
                        [
                            hibernationState,
                            secondaryState
                        ], _startupCancellation.Token)
                    .RunAsync();
        }

        private void RunSecondaryAction(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // BG process Startup time is crucial.
            // So run secondary resources asynchronously.
            _sourceModelManager = SourceModelManager.CreateAndStart();
        }
    }
}
