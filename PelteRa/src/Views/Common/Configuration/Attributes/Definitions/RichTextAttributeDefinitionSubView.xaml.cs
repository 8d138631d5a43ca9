using System.Windows;
using System.Windows.Controls;

using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;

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

        // Copy and paste go through the view model's filters, so only supported rich text content
        // enters the initial value.
        private void OnCopying(object sender, DataObjectCopyingEventArgs e)
        {
            (DataContext as RichTextAttributeDefinitionVM)?.CopyingCommand.Execute(e);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            (DataContext as RichTextAttributeDefinitionVM)?.PastingCommand.Execute(e);
        }
    }
    
}
