// Replacement standing in for the UserNotification library, written from its callers in this repository.

using UserNotification.Events;

namespace UserNotification.Interfaces;

/// <summary>
/// A view model that can ask its view to show a notification message.
/// </summary>
public interface INotifyableViewModel
{
    event ShowNotificationEventHandler ShowNotificationMessage;
}
