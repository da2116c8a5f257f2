using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ElraBex.Helper;

/// <summary>
/// Runs queued actions one at a time, in order, on one dedicated background thread. Cancelling the
/// token given at construction, or disposing, stops it; actions still queued then end canceled.
/// </summary>
public sealed class SingleThreadExecutor : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly CancellationTokenSource _cts;
    private readonly Dictionary<string, CancellationTokenSource> _pendingDebounces = new();

    public SingleThreadExecutor() : this(CancellationToken.None)
    {
    }

    public SingleThreadExecutor(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var thread = new Thread(Run) { IsBackground = true, Name = nameof(SingleThreadExecutor) };
        thread.Start();
    }

    private void Run()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            action();
        }
    }

    /// <summary>
    /// Queues the action to run DelayMilliseconds after the last call with the same Name; a call
    /// still waiting out its delay is dropped when another with its name comes (its task ends
    /// canceled). The outer task ends when the action is queued, the inner one when it has run.
    /// </summary>
    public Task<Task> QueueNamedDebounce(Action<CancellationToken> action, int DelayMilliseconds = 0,
        [CallerMemberName] string Name = "")
    {
        CancellationTokenSource debounceCts;
        lock (_pendingDebounces)
        {
            if (_pendingDebounces.TryGetValue(Name, out var previous))
            {
                previous.Cancel();
            }

            debounceCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            _pendingDebounces[Name] = debounceCts;
        }

        return Task.Run(async () =>
        {
            await Task.Delay(DelayMilliseconds, debounceCts.Token);
            lock (_pendingDebounces)
            {
                debounceCts.Token.ThrowIfCancellationRequested();
                _pendingDebounces.Remove(Name);
            }

            return Queue(action);
        });
    }

    private Task Queue(Action<CancellationToken> action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _queue.Add(() =>
            {
                if (_cts.IsCancellationRequested)
                {
                    done.SetCanceled();
                    return;
                }

                try
                {
                    action(_cts.Token);
                    done.SetResult();
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
        }
        catch (InvalidOperationException)
        {
            // Disposed: nothing more is accepted.
            done.SetCanceled();
        }

        return done.Task;
    }

    public void Dispose()
    {
        if (_queue.IsAddingCompleted)
        {
            return;
        }

        _cts.Cancel();
        _queue.CompleteAdding();
    }
}
