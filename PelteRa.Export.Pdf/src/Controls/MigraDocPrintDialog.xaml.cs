/*
 * Shows a MigraDoc document in a window owned by and centred on the application's main window,
 * without its own taskbar entry. The title shown and the viewer's document title come from the
 * given name, then the document's title, then a fixed fallback.
 */
using MigraDocCore.DocumentObjectModel;
using System.Windows;

namespace PelteRa.Export.Pdf.Controls
{
    public partial class MigraDocPrintDialog : Window
    {
        public MigraDocPrintDialog(Document document, string? documentName = null)
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // The name falls back in order: the argument, then document.Info.Title, then
            // "Document". An empty string counts as missing at each step.
            if (string.IsNullOrEmpty(documentName))
            {
                documentName = document.Info.Title;
            }
            if (string.IsNullOrEmpty(documentName))
            {
                documentName = "Document";
            }
            DialogTitle = "Print - " + documentName;
            MigraDocViewer.DocumentTitle = documentName;

            MigraDocViewer.SetDocument(document);
            // DataContext is the dialog itself so that XAML bindings can read DialogTitle. That
            // property has no change notification, so it is set before this line.
            DataContext = this;
        }

        public MigraDocPrintDialog() : this(new MigraDocCore.DocumentObjectModel.Document())
        {
        }

        public string DialogTitle { get; }
    }
}
