/*
 * Code-behind for a WPF UserControl whose constructor loads its markup-defined content.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Components.StructuredDocuments
{
    public partial class SignaturePageView : UserControl
    {
        public SignaturePageView()
        {
            InitializeComponent();
        }
    }
}
