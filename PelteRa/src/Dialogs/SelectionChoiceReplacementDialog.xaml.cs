using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using I18N.DotNet;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Services.Configuration;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs;

/// <summary>
/// A small modal dialog that asks the user which choice to use instead of the
/// choice that is being removed from a selection attribute.
/// </summary>
public partial class SelectionChoiceReplacementDialog : DialogBase, ISelectionChoiceReplacementDialog, INotifyPropertyChanged
{
    /// <summary>
    /// Service that creates a <see cref="SelectionChoiceReplacementDialog"/> on demand.
    /// </summary>
    private sealed class SelectionChoiceReplacementDialogCreator :
        AutoRegisteredGlobalService<ISelectionChoiceReplacementDialogCreator>, ISelectionChoiceReplacementDialogCreator
    {
        /// <inheritdoc/>
        public ISelectionChoiceReplacementDialog CreateDialog(
            string attributeName,
            ISelectionChoice removedChoice,
            IReadOnlyList<ISelectionChoice> candidates,
            int affectedValues)
        {
            // Every call builds a new dialog, so no state carries over between removals.
            return new SelectionChoiceReplacementDialog(attributeName, removedChoice, candidates, affectedValues);
        }
    }

    /// <summary>
    /// One entry in the replacement drop-down. <see cref="Name"/> is what is displayed
    /// (including the special “<No selection>” entry whose <see cref="Choice"/> is
    /// <see langword="null"/>), <see cref="Choice"/> is the replacement choice; it is
    /// <see langword="null"/> for the “<No selection>” entry.
    /// </summary>
    public sealed record ReplacementOption(string Name, ISelectionChoice? Choice);

    /// <summary>
    /// Assigned in the constructor via SelectedOption before any binding can read it.
    /// </summary>
    private ReplacementOption _selectedOption = null!;

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The explanatory text displayed above the drop-down list of replacement choices.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// The selectable entries, ordered with the special “<No selection>” entry first,
    /// followed by the remaining choices in their given order. Never contains the
    /// choice that is being removed.
    /// </summary>
    public IReadOnlyList<ReplacementOption> Options { get; }

    /// <summary>
    /// The entry currently selected in the drop-down list (first entry by default).
    /// </summary>
    public ReplacementOption SelectedOption
    {
        get => _selectedOption;
        set
        {
            // Records compare by value, so reselecting an equal entry raises no notifications.
            if (_selectedOption == value)
            {
                return;
            }
            _selectedOption = value;
            // Replacement derives from SelectedOption, so bindings to it must be told to refresh
            // whenever the selection changes.
            OnPropertyChanged(nameof(Replacement));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The replacement chosen by the user, or <see langword="null"/> if the “<No selection>”
    /// entry is selected. This is the value returned by the dialog.
    /// </summary>
    public ISelectionChoice? Replacement => SelectedOption?.Choice;

    /// <inheritdoc cref="SelectionChoiceReplacementDialog" />
    private SelectionChoiceReplacementDialog(string attributeName, ISelectionChoice removedChoice, IReadOnlyList<ISelectionChoice> candidates, int affectedValues)
        : base(null)
    {
        InitializeComponent();

        // Only exactly one gets the singular wording; zero and any other count use the plural
        // form, e.g. "3 values of 'Color' use...".
        Message = affectedValues == 1
            ? GlobalLocalizer.Localize($"One value of '{attributeName}' uses the choice '{removedChoice.Name}'. Choose what it becomes:")
            : GlobalLocalizer.Localize($"{affectedValues} values of '{attributeName}' use the choice '{removedChoice.Name}'. Choose what they become:");

        // The "<No selection>" entry goes first with a null choice, so Options is never empty even
        // when no candidates remain.
        List<ReplacementOption> options = [new(GlobalLocalizer.Localize(new PlainString("<No selection>")), null)];
        // Filtering by reference, not by equality, so only the removed instance is dropped; a
        // distinct candidate with the same name still appears.
        options.AddRange(candidates.Where(c => !ReferenceEquals(c, removedChoice)).Select(c => new ReplacementOption(c.Name, c)));
        Options = options;
        // Runs before DataContext is set, so the default selection exists before any binding reads
        // it; this also raises Replacement's change notification.
        SelectedOption = options[0];

        // Set last so bindings see Message, Options and SelectedOption already filled in.
        DataContext = this;
    }

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for the given property.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // With no subscribers, nothing is raised.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
