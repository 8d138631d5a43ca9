/*
 * Code-behind for the multi selection definition sub-view; the constructor only loads the XAML,
 * and AttributeDefinitionSubViewSelector returns it for MultiSelectionAttributeDefinitionVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for MultiSelectionAttributeDefinitionSubView.xaml
    /// </summary>
    public partial class MultiSelectionAttributeDefinitionSubView : UserControl
    {

        public MultiSelectionAttributeDefinitionSubView()
        {
            InitializeComponent();
        }
    }
    
}
