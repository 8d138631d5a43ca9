/*
 * Code-behind for the real datatype view; its constructor only loads the XAML, and
 * AttributeDatatypeViewSelector returns this type for RealAttributeDatatypeVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Datatypes
{
    /// <summary>
    /// Interaction logic for RealAttributeDatatypeView.xaml
    /// </summary>
    public partial class RealAttributeDatatypeView : UserControl
    {

        public RealAttributeDatatypeView()
        {
            InitializeComponent();
        }
    }
    
}
