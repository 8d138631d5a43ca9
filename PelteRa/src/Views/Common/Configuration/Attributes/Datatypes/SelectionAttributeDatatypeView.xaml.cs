/*
 * Code-behind for the selection datatype view; its constructor only loads the XAML, and
 * AttributeDatatypeViewSelector returns this type for SelectionAttributeDatatypeVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Datatypes
{
    /// <summary>
    /// Interaction logic for SelectionAttributeDatatypeView.xaml
    /// </summary>
    public partial class SelectionAttributeDatatypeView : UserControl
    {

        public SelectionAttributeDatatypeView()
        {
            InitializeComponent();
        }
    }
    
}
