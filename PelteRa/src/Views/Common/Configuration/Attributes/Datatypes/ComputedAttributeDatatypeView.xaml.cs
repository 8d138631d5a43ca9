/*
 * Code-behind for the computed datatype view; its constructor only loads the XAML, and
 * AttributeDatatypeViewSelector returns this type for ComputedAttributeDatatypeVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Datatypes
{
    /// <summary>
    /// Interaction logic for ComputedAttributeDatatypeView.xaml
    /// </summary>
    public partial class ComputedAttributeDatatypeView : UserControl
    {

        public ComputedAttributeDatatypeView()
        {
            InitializeComponent();
        }
    }
    
}
