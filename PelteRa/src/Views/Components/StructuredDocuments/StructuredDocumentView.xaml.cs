/*
 * Code-behind for a WPF UserControl; the constructor just builds the content declared in markup.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments
{
    public partial class StructuredDocumentView : UserControl
    {
        public StructuredDocumentView()
        {
            InitializeComponent();
        }
    }
}
