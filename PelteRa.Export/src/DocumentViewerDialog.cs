using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using System;
using System.Windows;
using System.Windows.Controls;
using Utilities.DotNet.WPF.Controls;
using Utilities.DotNet.Services;


namespace PelteRa.Export
{
    // ***********************************************************************
    /// <summary>
    /// Dialog interface for viewing documents that can be composed by MigraDoc.
    /// </summary>
    // ***********************************************************************
    public interface IDocumentViewerDialog
    {
        // ------------------------------------------------------------------
        /// <summary>
        /// Display this dialog to the user as a modal dialog.
        /// </summary>
        /// <returns>
        /// The user's dialog result either OK, Cancel; or null if the dialog 
        /// was closed with an unspecified DialogResult (e.g., user pressed Enter).
        /// </returns>
        // ------------------------------------------------------------------
        Boolean? ShowDialog();
    }

    /// <summary>
    /// Creator can create document viewer dialogs.
    /// </summary>
    public interface IDocumentViewerDialogCreator
    {
        /// <summary>
        /// Returns a dialog that shows the given MigraDoc DDL, titled "Print" when no title is
        /// given.
        /// </summary>
        IDocumentViewerDialog CreateDialog(string migraDocDdl, string title = null);
    }

    /// <summary>
    /// Document viewer dialog.
    /// </summary>
    public partial class DocumentViewerDialog : DialogBase, IDocumentViewerDialog
    {
        #region Auto-Registered Global Service Class

        /// <summary>
        /// DocumentViewerDialog Creator class.
        /// </summary>
        private sealed class DocumentViewerDialogCreator : AutoRegisteredGlobalService<IDocumentViewerDialogCreator>,
                                                           IDocumentViewerDialogCreator
        {
            /// <summary>
            /// The only way callers outside this class get a DocumentViewerDialog with custom
            /// content, since the DDL-taking constructor is private.
            /// </summary>
            public IDocumentViewerDialog CreateDialog(string migraDocDdl, string title = null)
            {
                // A null title falls back to "Print", so the window title and the PDF file name
                // suggestion are never null from this path.
                return new DocumentViewerDialog(migraDocDdl, title ?? "Print");
            }
        }

        #endregion // Auto-Registered Global Service Class

        public string DialogTitle { get; }

        public string DocumentDdl { get; }

        // --------------------------------------------------------
        /// <summary>
        /// Create a new instance of the DocumentViewerDialog.
        /// </summary>
        // --------------------------------------------------------
        private DocumentViewerDialog(string migraDocDdl, string title)
            : base(null)
        {
            // Must run first so that m_migraDocviewer exists before its title and DDL are set.
            InitializeComponent();
            this.DialogTitle = title;
            this.DocumentDdl = migraDocDdl;
            // The viewer uses this title as the default file name in its Save as PDF dialog.
            this.m_migraDocviewer.DocumentTitle = title;
            // Parsing and rendering happen here, in the constructor, so a large or malformed DDL
            // delays or fails dialog creation.
            this.m_migraDocviewer.SetDdl(this.DocumentDdl);
            // Set last so that the Title binding to DialogTitle resolves against this dialog and
            // not an inherited context.
            DataContext = this;
        }

        // --------------------------------------------------------
        /// <summary>
        /// Create a new instance of the DocumentViewerDialog.
        /// </summary>
        // --------------------------------------------------------
        public DocumentViewerDialog()
            : this(Constants.EmptyDocumentDdl, "Print")
        {
        }

        // --------------------------------------------------------
        /// <summary>
        /// Applies the control template and removes the OK button 
        /// and its button bar from the dialog.
        /// </summary>
        // --------------------------------------------------------
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Hide any 'OK' button because we really only want a 'Close' button.
            if (GetTemplateChild("PART_OkButton") is Button okButton)
            {
                // The button bar is collapsed only when the OK button sits in a Grid inside
                // another Grid; any other template layout leaves the OK button visible.
                if (okButton.Parent is Grid okButtonGrid &&
                    okButtonGrid.Parent is Grid buttonGrid)
                {
                    // Collapse the button bar.
                    buttonGrid.RowDefinitions[1].Height = new GridLength(0);
                    // Remove the automatically added OK button.
                    buttonGrid.Children.Remove(okButtonGrid);
                }
            }
        }
    }
}
