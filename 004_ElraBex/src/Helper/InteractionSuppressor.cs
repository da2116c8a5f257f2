/*
 * Marks a stretch of work as suppressed while it runs, so other code can check Suppressed and skip
 * reacting to it.
 */
using System;

namespace ElraBex.Helper;

public class InteractionSuppressor
{
    private readonly object _suppressLock = new();

    public bool Suppressed
    {
        get;
        private set;
    }

    public void SuppressInteraction(Action action)
    {
        lock (_suppressLock)
        {
            var beforeState = Suppressed;

            try
            {
                Suppressed = true;
                action();
            }
            finally
            {
                // Restores the earlier state even when action throws, so a nested call on the same
                // thread leaves the flag true for its outer caller.
                Suppressed = beforeState;
            }
        }
    }
}
