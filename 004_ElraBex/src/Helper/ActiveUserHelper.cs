using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ElraBex.Helper;

/// <summary>
/// This class manages handling user profile changes. Implementing IDisposable is required for event handlers and is otherwise considered a best practice.
/// </summary>
public sealed class ActiveUserHelper : IDisposable
{
    public event EventHandler<EventArgs>? ActiveUserChanged;

    /// <summary>
    /// Constructor to initialize properties and create the event handlers
    /// </summary>
    public ActiveUserHelper()
    {
        // The subscription is made on a pool thread. SystemEvents sends notifications through its
        // own window thread.
        Task.Run(() =>
        {
            /*
             * This function manages the event handler for handling user profile/session switching.
             */
            SystemEvents.SessionSwitch += OnSessionSwitch;
        });
    }

    /// <summary>
    /// Starts as true on the assumption that the session is unlocked when the object is created.
    /// </summary>
    public bool IsActiveUser { get; private set; } = true;

    /// <summary>
    /// Handler for user profile changes. Any time a new user logs in or out, this determines whether the user switch results
    /// in a profile change.
    /// </summary>
    /// <param name="sender">optional sender parameter - required by event handler signature</param>
    /// <param name="e">optional event args parameter - required by event handler signature</param>
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        switch (e.Reason)
        {
            case SessionSwitchReason.ConsoleConnect:
            case SessionSwitchReason.SessionUnlock:
                IsActiveUser = true;
                LogHelper.Logger.LogInformation("Changing active user to true because session switched to {Reason}",
                    e.Reason);
                ActiveUserChanged?.Invoke(this, EventArgs.Empty);
                break;

            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.SessionLock:
                IsActiveUser = false;
                LogHelper.Logger.LogInformation("Changing active user to false because session switched to {Reason}",
                    e.Reason);
                ActiveUserChanged?.Invoke(this, EventArgs.Empty);
                break;

            default:
                LogHelper.Logger.LogDebug("Ignoring Session switch {Reason}", e.Reason);
                break;
        }
    }

    public void Dispose()
    {
        // SystemEvents holds a static reference to the handler, so it must be unsubscribed to let
        // this object be collected.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}
