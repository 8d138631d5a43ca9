/*
 * Code-behind for the integer definition sub-view; the constructor only loads the XAML, and
 * AttributeDefinitionSubViewSelector returns it for IntegerAttributeDefinitionVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for IntegerAttributeDefinitionSubView.xaml
    /// </summary>
    public partial class IntegerAttributeDefinitionSubView : UserControl
    {

        public IntegerAttributeDefinitionSubView()
        {
            InitializeComponent();
        }
    }
    
}
