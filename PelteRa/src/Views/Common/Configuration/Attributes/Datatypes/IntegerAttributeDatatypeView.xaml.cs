/*
 * Code-behind for the integer datatype view; its constructor only loads the XAML, and
 * AttributeDatatypeViewSelector returns this type for IntegerAttributeDatatypeVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Datatypes
{
    /// <summary>
    /// Interaction logic for IntegerAttributeDatatypeView.xaml
    /// </summary>
    public partial class IntegerAttributeDatatypeView : UserControl
    {

        public IntegerAttributeDatatypeView()
        {
            InitializeComponent();
        }
    }
    
}
