/*
 * Code-behind for the plain text definition sub-view; the constructor only loads the XAML, and
 * AttributeDefinitionSubViewSelector returns it for PlainTextAttributeDefinitionVM items.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for PlainTextAttributeDefinitionSubView.xaml
    /// </summary>
    public partial class PlainTextAttributeDefinitionSubView : UserControl
    {

        public PlainTextAttributeDefinitionSubView()
        {
            InitializeComponent();
        }
    }
    
}
