using PelteRa.Services.Configuration;
using System.Linq;
using System.Windows;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Sync
{
  /// <summary>
  /// Asks what to do when both sides changed the same file and the two versions cannot be combined.
  /// Shown modally; <see cref="Choice"/> holds the answer, and closing without choosing defers.
  /// </summary>
  public partial class ConflictChoiceDialog : Window
  {
    /// <summary>
    /// DecideLater is the default so closing the window without a button reports DecideLater.
    /// </summary>
    internal EConflictChoice Choice { get; private set; } = EConflictChoice.DecideLater;

    public string HeaderText { get; }
    public string MergeButtonText { get; }
    public string TakeTheirsText { get; }
    public Visibility MergeVisibility { get; }

    internal ConflictChoiceDialog(
      Window owner
      , string fileName
      , string otherAuthor
      , string mergeToolName)
    {
      HeaderText =
        $"'{fileName}' was changed both by you and by {otherAuthor}, " +
        "and it cannot be combined field by field.";
      MergeButtonText = $"🔀  Merge both versions in {mergeToolName}…";
      TakeTheirsText = $"⇩  Take {otherAuthor}'s version";
      // Without a merge tool name the merge button is hidden, so its text interpolating a null
      // name is never shown.
      MergeVisibility = mergeToolName is null ? Visibility.Collapsed : Visibility.Visible;

      // Texts are set before InitializeComponent since they are get-only and bindings read them
      // once.
      InitializeComponent();
      Owner = owner;
      DataContext = this;
    }

    private void OnMerge(object sender, RoutedEventArgs e)
    {
      Choice = EConflictChoice.MergeExternally;
      Close();
    }

    private void OnKeepMine(object sender, RoutedEventArgs e)
    {
      Choice = EConflictChoice.KeepMine;
      Close();
    }

    private void OnTakeTheirs(object sender, RoutedEventArgs e)
    {
      Choice = EConflictChoice.TakeTheirs;
      Close();
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
      Choice = EConflictChoice.DecideLater;
      Close();
    }

    private sealed class ConflictChoiceDialogCreator : AutoRegisteredGlobalService<IConflictChoiceDialogCreator>,
      IConflictChoiceDialogCreator
    {
      public EConflictChoice Show(string fileName, string otherAuthor, string mergeToolName)
      {
        // Prefers the active window as owner, falling back to the main window; with no application
        // both are null and the dialog has no owner.
        var owner = System.Windows.Application.Current?.Windows
          .OfType<Window>()
          .FirstOrDefault(w => w.IsActive)
          ?? System.Windows.Application.Current?.MainWindow;

        var dialog = new ConflictChoiceDialog(owner, fileName, otherAuthor, mergeToolName);
        dialog.ShowDialog();
        // ShowDialog blocks until a button or close ends it, so Choice holds the final answer.
        return dialog.Choice;
      }
    }
  }
}
