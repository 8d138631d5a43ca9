/*
 * The dialog is created from the available and currently selected grid columns with an optional
 * title, and SelectedColumns yields the chosen columns after ShowDialog.
 */
using Utilities.DotNet.WPF.AttachedProperties;

namespace PelteRa.Services.GridViewColumns;

public interface IGridViewColumnsSelectionDialogCreator
{
    IGridViewColumnsSelectionDialog CreateDialog(IEnumerable<IGridViewColumnInfo> availableColumns, IEnumerable<IGridViewColumnInfo> selectedColumns, string? title = null);
}

public interface IGridViewColumnsSelectionDialog
{
    bool? ShowDialog();

    IEnumerable<IGridViewColumnInfo> SelectedColumns { get; }
}
