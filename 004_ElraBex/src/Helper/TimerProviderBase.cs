using System;
using Timer = System.Timers.Timer;

namespace ElraBex.Helper;

/// <summary>
/// Calls OnTimerElapsed rate times a second on a pool thread while the timer is enabled.
/// </summary>
public abstract class TimerProviderBase : IDisposable
{
    private readonly Timer _timer;

    protected TimerProviderBase(double rate, bool startTimer)
    {
        // rate is calls per second, so the interval is 1000/rate ms: a rate of 4 gives 250 ms. A
        // rate of zero or below gives an interval the Timer rejects with an exception.
        _timer = new Timer(1000.0 / rate) { AutoReset = true };
        _timer.Elapsed += (_, _) => OnTimerElapsed();
        if (startTimer)
        {
            StartTimer();
        }
    }

    public bool TimerEnabled => _timer.Enabled;

    protected void StartTimer() => _timer.Start();

    protected void StopTimer() => _timer.Stop();

    protected abstract void OnTimerElapsed();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the disposing path stops and frees the timer. A finalizer call does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        _timer.Stop();
        _timer.Dispose();
    }
}
