/*
 * Code-behind for the computed definition sub-view; the constructor only loads the XAML, and
 * AttributeDefinitionSubViewSelector returns it for ComputedAttributeDefinitionVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for ComputedAttributeDefinitionSubView.xaml
    /// </summary>
    public partial class ComputedAttributeDefinitionSubView : UserControl
    {

        public ComputedAttributeDefinitionSubView()
        {
            InitializeComponent();
        }
    }
    
}
