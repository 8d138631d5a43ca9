using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using I18N.DotNet;
using PelteRa.Services.Projects;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs;

// Asks for the new name of one item that would duplicate an existing name at a
// move/copy target. The service layer reaches it via the registered creator.
public partial class MoveConflictDialog : DialogBase, IMoveConflictDialog, INotifyPropertyChanged
{
    #region constructors
    private MoveConflictDialog(string itemName, string targetName, string suggestedName,
                               Func<string, bool> isNameAvailable) : base(null)
    {
        InitializeComponent();

        m_isNameAvailable = isNameAvailable;
        // The pattern goes through the localizer before the names are filled in, so translations
        // keep their placeholders.
        Message = GlobalLocalizer.Localize(FormattableStringFactory.Create("'{0}' already contains an item named '{1}'. Move it under another name, or cancel.",
            targetName, itemName));
        NewName = suggestedName;

        DataContext = this;
        // This is called explicitly because the setter skips when the suggested name equals the
        // current one; it sets the initial OK state.
        OnNewNameChanged();
    }
    #endregion

    #region properties
    public string Message
    {
        get;
    }
    public string NewName
    {
        get
        {
            return m_newName;
        }
        set
        {
            if (string.Equals(m_newName, value, StringComparison.Ordinal))
                return;

            m_newName = value;
            OnNewNameChanged();
            OnPropertyChanged();
        }
    }
    #endregion

    #region private functions
    // OK stays disabled while the entry is empty, contains invalid file name
    // characters or still collides — so the user can only commit a conflict-free name.
    private void OnNewNameChanged()
    {
        // The check runs on the trimmed name, so the name supplied by the caller is expected to be
        // trimmed the same way.
        var trimmed = NewName?.Trim() ?? string.Empty;
        IsOkButtonEnabled = trimmed.Length > 0
                         && trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                         && m_isNameAvailable(trimmed);
    }
    #endregion

    #region private classes
    private sealed class MoveConflictDialogCreator : AutoRegisteredGlobalService<IMoveConflictDialogCreator>, IMoveConflictDialogCreator
    {
        public IMoveConflictDialog CreateDialog(string itemName, string targetName, string suggestedName,
                                                Func<string, bool> isNameAvailable)
            => new MoveConflictDialog(itemName, targetName, suggestedName, isNameAvailable);
    }
    #endregion

    #region IMoveConflictDialog
    bool? IMoveConflictDialog.ShowDialog() => ShowDialog();
    #endregion

    #region fields
    private string? m_newName;

    private readonly Func<string, bool> m_isNameAvailable;
    #endregion
}
