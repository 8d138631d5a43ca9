// Replacement standing in for the UserNotification library, written from its callers in this repository.

namespace UserNotification.Events;

public delegate void ShowNotificationEventHandler(object sender, ShowNotificationEvent e);

/// <summary>
/// Event arguments of a notification message a view model wants shown to the user.
/// </summary>
public class ShowNotificationEvent : EventArgs
{
    public ShowNotificationEvent(string message)
    {
        Message = message;
    }

    public string Message { get; }
}
