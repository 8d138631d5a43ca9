/*
 * Code-behind for the date-time definition sub-view; the constructor only loads the XAML, and
 * AttributeDefinitionSubViewSelector returns it for DateTimeAttributeDefinitionVM.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for DateTimeAttributeDefinitionSubView.xaml
    /// </summary>
    public partial class DateTimeAttributeDefinitionSubView : UserControl
    {

        public DateTimeAttributeDefinitionSubView()
        {
            InitializeComponent();
        }
    }
    
}
