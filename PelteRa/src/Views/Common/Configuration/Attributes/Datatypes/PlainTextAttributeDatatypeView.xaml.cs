/*
 * Code-behind for the plain text datatype view; its constructor only loads the XAML, and
 * AttributeDatatypeViewSelector returns this type for PlainTextAttributeDatatypeVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Datatypes
{
    /// <summary>
    /// Interaction logic for PlainTextAttributeDatatypeView.xaml
    /// </summary>
    public partial class PlainTextAttributeDatatypeView : UserControl
    {

        public PlainTextAttributeDatatypeView()
        {
            InitializeComponent();
        }
    }
    
}
