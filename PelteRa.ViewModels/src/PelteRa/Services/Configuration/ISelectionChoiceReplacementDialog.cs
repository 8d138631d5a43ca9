/*
 * The dialog is created with an attribute name, the removed selection choice, the candidate
 * choices and the count of affected values. After ShowDialog, Replacement holds the pick and may
 * be null.
 */
using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.Services.Configuration;

public interface ISelectionChoiceReplacementDialogCreator
{
    ISelectionChoiceReplacementDialog CreateDialog(
        string attributeName,
        ISelectionChoice removedChoice,
        IReadOnlyList<ISelectionChoice> candidates,
        int affectedValues);
}

public interface ISelectionChoiceReplacementDialog
{
    ISelectionChoice? Replacement { get; }

    bool? ShowDialog();
}
