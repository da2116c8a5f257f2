using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElraBex.Helper;

/// <summary>
/// One step of a StateExecutor: the state it stands for and its action. Only a cancellable
/// action is handed the executor's token; the others get CancellationToken.None.
/// </summary>
public class StateAction<T>(T state, Action<CancellationToken> action, bool cancellable)
{
    public T State { get; } = state;

    public Action<CancellationToken> Action { get; } = action;

    public bool Cancellable { get; } = cancellable;
}

/// <summary>
/// Runs the state actions in order on a pool thread. Cancelling the token ends a cancellable
/// action early (it is expected to throw OperationCanceledException) and the next state follows.
/// Any other exception of an action is logged with its state and ends the run.
/// </summary>
public class StateExecutor<T>(IEnumerable<StateAction<T>> stateActions, CancellationToken cancellationToken = default)
{
    /// <summary>
    /// Returns at once; the task ends after the last state has run.
    /// </summary>
    public Task RunAsync()
    {
        return Task.Run(() =>
        {
            foreach (var stateAction in stateActions)
            {
                LogHelper.Logger.LogInformation("Entering startup state {State}", stateAction.State);
                try
                {
                    stateAction.Action(stateAction.Cancellable ? cancellationToken : CancellationToken.None);
                }
                catch (OperationCanceledException) when (stateAction.Cancellable && cancellationToken.IsCancellationRequested)
                {
                    LogHelper.Logger.LogInformation("State {State} was cancelled", stateAction.State);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogError("Exception in startup state {State}: {Exception}", stateAction.State, ex.ToString());
                    throw;
                }
            }
        });
    }
}
