/*
 * Code-behind for the real definition sub-view; the constructor only loads the XAML, and
 * AttributeDefinitionSubViewSelector returns it for RealAttributeDefinitionVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for RealAttributeDefinitionSubView.xaml
    /// </summary>
    public partial class RealAttributeDefinitionSubView : UserControl
    {

        public RealAttributeDefinitionSubView()
        {
            InitializeComponent();
        }
    }
    
}
