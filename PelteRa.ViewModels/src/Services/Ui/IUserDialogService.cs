/*
 * Shows a message at one of three severities, or asks for a confirmation and returns it as a bool.
 */
namespace PelteRa.ViewModels.Services.Ui;

public enum UserDialogSeverity
{
    Information,
    Warning,
    Error
}

public interface IUserDialogService
{
    void Notify(string message, string title, UserDialogSeverity severity);

    bool Confirm(string message, string title);
}
