using System.Timers;
using Timer = System.Timers.Timer;

namespace ElraBex.Helper;

/// <summary>
/// Class to allow debouncing of actions on a supplied timer - useful for cases where an action is being triggered too often, when only running it once every X ms is sufficient
/// </summary>
public sealed class ActionDebouncer : IDisposable
{
    /// <summary>
    /// Debouncer timer
    /// </summary>
    private readonly Timer _timer;

    /// <summary>
    /// Tracks the number of unhandled actions (Queue-ed but not cleared) currently happening, and is used to allow the WaitUntilActionRuns method to pause until the unhandled count is zero
    /// </summary>
    private int _queueCount;

    /// <summary>
    /// Duration of the debounce delay
    /// </summary>
    private readonly int _originalDelayMs;

    /// <summary>
    /// Debounce new ActionDebouncer object, defining the action to take
    /// </summary>
    /// <param name="delayMs">delay to use (in milliseconds)</param>
    /// <param name="action">action to be taken when the debouncer "times out" and triggers the action to take</param>
    public ActionDebouncer(int delayMs, Action<bool> action)
    {
        _timer = new Timer();
        _originalDelayMs = delayMs;

        _timer.Elapsed += (_, _) =>
        {
            var handledCount = _queueCount;
            // The flag is true when the timer fired with the Pause timeout instead of the normal
            // delay, meaning the action was forced.
            action(!_timer.Interval.AreEquivalent(_originalDelayMs, 1));
            // The queues seen before the action are taken off only after it returns, so
            // WaitUntilActionRuns also waits for the action itself and for a queue made meanwhile.
            Interlocked.Add(ref _queueCount, -handledCount);
        };

        _timer.AutoReset = false;
    }

    /// <summary>
    /// Inform the debouncer that something is happening that requires passing through the debouncer.
    /// Passing through the debouncer means starting the debouncer's internal timer. Passing through
    /// the debouncer doesn't guarantee the Action itself will trigger on a specific schedule.
    /// The Action will occur at the specified interval after all the Queue calls have stopped.
    /// </summary>
    public void Queue()
    {
        // The normal delay is restored here in case Pause had set the timeout interval.
        _timer.Interval = _originalDelayMs;
        Interlocked.Increment(ref _queueCount);
        // Stop followed by Start restarts the countdown, so only the last of a burst of calls
        // fires the action.
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>
    /// Waits until the queue count has reached 0 before returning
    /// </summary>
    public void WaitUntilActionRuns()
    {
        // Polls every 100 ms. This never returns if the timer is paused without a timeout while
        // the queue count is above zero.
        while (_queueCount > 0)
        {
            //Just in case, we don't want to consume CPU cycles but also don't want to take too long
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Causes a debouncer that's actively debouncing to stop debouncing. This is useful in cases where the action shouldn't be triggered.
    /// </summary>
    /// <param name="catastrophicTimeoutMs">Catastrophic timeout duration, after which the Action will run anyway. Can pass null if you don't want this ever to happen.</param>
    public void Pause(int? catastrophicTimeoutMs = null)
    {
        _timer.Stop();
        if (catastrophicTimeoutMs == null)
        {
            return;
        }

        // The action will still run after this interval, and the action receives true in that
        // case.
        _timer.Interval = (int)catastrophicTimeoutMs;
        _timer.Start();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }
}
