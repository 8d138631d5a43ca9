/*
 * Code-behind for the single selection definition sub-view; the constructor only loads the XAML,
 * and AttributeDefinitionSubViewSelector returns it for SingleSelectionAttributeDefinitionVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for SingleSelectionAttributeDefinitionSubView.xaml
    /// </summary>
    public partial class SingleSelectionAttributeDefinitionSubView : UserControl
    {

        public SingleSelectionAttributeDefinitionSubView()
        {
            InitializeComponent();
        }
    }
    
}
