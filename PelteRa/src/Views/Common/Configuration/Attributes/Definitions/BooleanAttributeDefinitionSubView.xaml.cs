/*
 * Code-behind for the boolean definition sub-view; the constructor only loads the XAML, and
 * AttributeDefinitionSubViewSelector returns it for BooleanAttributeDefinitionVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for BooleanAttributeDefinitionSubView.xaml
    /// </summary>
    public partial class BooleanAttributeDefinitionSubView : UserControl
    {

        public BooleanAttributeDefinitionSubView()
        {
            InitializeComponent();
        }
    }
    
}
