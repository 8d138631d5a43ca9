using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using PelteRa.ViewModels;
using PelteRa.ViewModels.Dialogs.AI;

namespace PelteRa.Dialogs.AI;

/// <summary>
/// Interaction logic for AIAssistantDialog.xaml
/// </summary>
public partial class AIAssistantDialog : Window
{
    /// <summary>
    /// Index of the "/" that starts the current suggestion token, or -1 when no token is active.
    /// </summary>
    private int m_slashStart = -1;
    /// <summary>
    /// Set while CommitFileSuggest rewrites the text, so the resulting TextChanged does not reopen
    /// or refilter suggestions.
    /// </summary>
    private bool m_suppressSuggest;

    /// <summary>
    /// Create an instance of AIAssistantDialog.
    /// </summary>
    public AIAssistantDialog(WorkspaceVM? workspace = null)
    {
        this.InitializeComponent();
        this.DataContext = new AIAssistantVM(workspace);
    }

    private AIAssistantVM? Vm => this.DataContext as AIAssistantVM;

    /// <summary>
    /// Read the slash-autocomplete token at the caret: a "/" word that is
    /// at the start of input or preceded by whitespace, then everything
    /// after it up to the next whitespace (no spaces inside a path).
    /// Refilter as the token changes; dismiss when there is no token.
    /// </summary>
    private void OnInputTextChanged(object sender, TextChangedEventArgs e)
    {
        if (m_suppressSuggest)
        {
            return;
        }

        if (this.Vm is not { } vm)
        {
            return;
        }

        var text = this.InputBox.Text ?? string.Empty;
        // Clamped so the backward scan and the Substring below never index past the text.
        var caret = Math.Min(this.InputBox.CaretIndex, text.Length);

        // Scan backward from the caret for the nearest "/" that is at the
        // start of input or preceded by whitespace. Stop — no match — if
        // reaching any whitespace first, since paths contain no spaces.
        var slash = -1;
        for (var i = caret - 1; i >= 0; i--)
        {
            var c = text[i];
            if (c == '/')
            {
                // A "/" inside a word, such as in "a/b", ends the scan without a match, so only a
                // slash at a word start opens suggestions.
                if (i == 0 || char.IsWhiteSpace(text[i - 1]))
                {
                    slash = i;
                }
                break;
            }
            if (char.IsWhiteSpace(c))
            {
                break;
            }
        }

        if (slash >= 0)
        {
            this.m_slashStart = slash;
            // Filter is the text between the slash and the caret; for "see /src/Ma" with the caret
            // at the end, slash is 4 and the filter is "src/Ma".
            vm.FilterFileSuggest(text.Substring(slash + 1, caret - (slash + 1)));
        }
        else
        {
            this.m_slashStart = -1;
            vm.CancelFileSuggest();
        }
    }

    /// <summary>
    /// While the suggestion list is open, Tab/Enter/Up/Down/Esc control
    /// the list instead of the input. Explorer-style: no auto-focus into
    /// the list.
    /// </summary>
    private void OnInputPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pass through to the text box unless the suggestion list is open.
        if (this.Vm is not { } vm || !vm.IsFileSuggestOpen)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Tab:
            case Key.Enter:
                // Enter is handled here, so it commits the suggestion instead of submitting the
                // input while the list is open.
                this.CommitFileSuggest();
                e.Handled = true;
                break;
            case Key.Down:
                this.MoveSuggest(1);
                e.Handled = true;
                break;
            case Key.Up:
                this.MoveSuggest(-1);
                e.Handled = true;
                break;
            case Key.Escape:
                vm.CancelFileSuggest();
                this.m_slashStart = -1;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Mouse click on a suggestion row: same commit as Tab/Enter.
    /// </summary>
    private void OnFileSuggestClick(object sender, MouseButtonEventArgs e)
    {
        if (this.Vm is { SelectedFileSuggestion: not null })
        {
            this.CommitFileSuggest();
            this.InputBox.Focus();
            e.Handled = true;
        }
    }

    private void MoveSuggest(int delta)
    {
        var count = this.FileSuggestList.Items.Count;
        if (count == 0)
        {
            return;
        }

        // Clamped to the ends, no wrap; from SelectedIndex -1, Down selects 0 and Up also stays at
        // 0.
        var next = Math.Max(0, Math.Min(count - 1, this.FileSuggestList.SelectedIndex + delta));
        this.FileSuggestList.SelectedIndex = next;
        this.FileSuggestList.ScrollIntoView(this.FileSuggestList.SelectedItem);
    }

    /// <summary>
    /// Insert the highlighted suggestion as an attachment chip, clearing
    /// the typed "/token" so the suggested path is never doubled inline.
    /// </summary>
    private void CommitFileSuggest()
    {
        if (this.Vm is not { } vm)
        {
            return;
        }

        var suggestion = vm.SelectedFileSuggestion;
        // The selection is captured first because cancelling the suggestions may clear it.
        vm.CancelFileSuggest();

        var start = this.m_slashStart;
        this.m_slashStart = -1;

        if (suggestion is null)
        {
            return;
        }

        var text = this.InputBox.Text ?? string.Empty;
        // The stored start may be out of date if the text changed without a new scan, so it is
        // range-checked before Remove.
        if (start >= 0 && start <= text.Length)
        {
            var caret = Math.Min(this.InputBox.CaretIndex, text.Length);
            // Removes "/token" from the slash up to the caret; with start 4 and caret 11, seven
            // characters go.
            if (caret > start)
            {
                this.m_suppressSuggest = true;
                try
                {
                    this.InputBox.Text = text.Remove(start, caret - start);
                    this.InputBox.CaretIndex = start;
                }
                finally
                {
                    this.m_suppressSuggest = false;
                }
            }
        }

        vm.AddAttachmentFromPath(suggestion.Full, suggestion.Relative);
    }

    /// <summary>
    /// Open a verification assessment so the assistant has findings to
    /// explain, by running the workspace's Open Assessment command.
    /// </summary>
    private void OnOpenAssessmentClick(object sender, RoutedEventArgs e)
    {
        // Falls back to the main window when the dialog has no owner; does nothing if neither has
        // a WorkspaceVM context.
        var workspace = (this.Owner ?? Application.Current?.MainWindow)?.DataContext as WorkspaceVM;
        if (workspace?.OpenAssessmentCommand.CanExecute(null) == true)
        {
            workspace.OpenAssessmentCommand.Execute(null);
        }
    }
}
