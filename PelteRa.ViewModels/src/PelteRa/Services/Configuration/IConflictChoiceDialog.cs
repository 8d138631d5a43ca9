namespace PelteRa.Services.Configuration;

/// <summary>How to resolve a text conflict between the mine and theirs versions of a file.</summary>
public enum EConflictChoice
{
    KeepMine,
    TakeTheirs,
    MergeExternally,
    /// <summary>
    /// DecideLater leaves the conflict unresolved for now.
    /// </summary>
    DecideLater
}

/// <summary>Creates the text-conflict dialog and reports the user's choice. The dialog itself (WPF) lives in the client.</summary>
public interface IConflictChoiceDialogCreator
{
    /// <summary>
    /// Returns the choice directly, with no nullable cancel result like the other dialogs.
    /// </summary>
    EConflictChoice Show(string fileName, string otherAuthor, string mergeToolName);
}
