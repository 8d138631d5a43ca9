using System.Windows;
using Microsoft.Win32;
using PelteRa.Services.Configuration;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs.Sync {
   /// <summary>
   /// Asks which project to open from a team server and where to put its working copy.
   /// </summary>
   public partial class OpenFromServerDialog : DialogBase {
      /// <summary>
      /// The server to open.
      /// </summary>
      public string Url { get; set; } = string.Empty;

      /// <summary>
      /// The working-copy folder; GetChoices trims it and rejects an empty result.
      /// </summary>
      public string DestinationFolder { get; set; } = string.Empty;

      internal OpenFromServerDialog(Window owner) : base(owner) {
         InitializeComponent();
         DataContext = this;
      }

      /// <summary>
      /// Null when the dialog was cancelled or either field is blank after trimming, so callers
      /// need only a null check.
      /// </summary>
      internal OpenFromServerChoices GetChoices() {
         if (DialogResult != true) {
            return null;
         }

         string url = Url.Trim();
         string destination = DestinationFolder.Trim();
         return url.Length > 0 && destination.Length > 0
            ? new OpenFromServerChoices(url, destination)
            : null;
      }

      void OnBrowseDestination(object sender, RoutedEventArgs e) {
         OpenFolderDialog dialog = new() {
            Title = "Choose the folder for your working copy",
         };

         if (dialog.ShowDialog(this) == true) {
            // Setting the box rather than the property lets the binding push the value to
            // DestinationFolder.
            DestinationBox.Text = dialog.FolderName;
         }
      }

      /// <summary>
      /// Registers the shell's creator with the global plugin registry. Reached only
      /// through IOpenFromServerDialogCreator, never by name.
      /// </summary>
      private sealed class OpenFromServerDialogCreator : AutoRegisteredGlobalService<IOpenFromServerDialogCreator>, IOpenFromServerDialogCreator {
         public OpenFromServerChoices ShowDialog() {
            // Owned by the main window so the prompt stays above it while modal.
            OpenFromServerDialog dialog = new(Application.Current.MainWindow);
            dialog.ShowDialog();
            return dialog.GetChoices();
         }
      }
   }
}
