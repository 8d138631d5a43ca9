namespace PelteRa.Services.Configuration;

/// <summary>
/// Result and cancel come back from one call; no separate dialog object is created.
/// </summary>
public interface IOpenFromServerDialogCreator
{
    /// <summary>Show the dialog asking where to open SAFE Code from; null when cancelled.</summary>
    OpenFromServerChoices? ShowDialog();
}
