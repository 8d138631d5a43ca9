/*
 * The dialog is created with item, target and suggested names plus a name-availability predicate,
 * and NewName holds the result after ShowDialog.
 */
namespace PelteRa.Services.Projects;

public interface IMoveConflictDialogCreator
{
    IMoveConflictDialog CreateDialog(
        string itemName,
        string targetName,
        string suggestedName,
        Func<string, bool> isNameAvailable);
}

public interface IMoveConflictDialog
{
    string NewName { get; }

    bool? ShowDialog();
}
