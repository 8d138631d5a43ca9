using System.Windows;
using PelteRa.ViewModels.Services.Ui;
using Utilities.DotNet.Services;

namespace PelteRa.Services.Ui;

/// <summary>
/// Desktop implementation of <see cref="IUserDialogService"/>. It lives in the executable because a modal
/// prompt is a presentation concern: the view-model names what it needs, the window decides how to ask.
/// </summary>
internal sealed class UserDialogService : AutoRegisteredGlobalService<IUserDialogService>, IUserDialogService
{
    public bool Confirm(string message, string title)
    {
        // Only an explicit Yes counts; closing the box returns false.
        return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    public void Notify(string message, string title, UserDialogSeverity severity)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, Icon(severity));
    }

    /// <summary>
    /// Unknown severities fall back to the information icon rather than throwing.
    /// </summary>
    private static MessageBoxImage Icon(UserDialogSeverity severity) => severity switch
    {
        UserDialogSeverity.Information => MessageBoxImage.Information,
        UserDialogSeverity.Warning => MessageBoxImage.Warning,
        UserDialogSeverity.Error => MessageBoxImage.Error,
        _ => MessageBoxImage.Information,
    };
}
