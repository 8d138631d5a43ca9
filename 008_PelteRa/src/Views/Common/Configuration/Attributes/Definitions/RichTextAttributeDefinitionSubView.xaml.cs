using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for RichTextAttributeDefinitionSubView.xaml
    /// </summary>
    public partial class RichTextAttributeDefinitionSubView : UserControl
    {

        public RichTextAttributeDefinitionSubView()
        {
            // InitializeComponent loads the XAML and must run before any named element is touched.
            InitializeComponent();
        }
    }
    
}
