/*
 * Code-behind for a WPF UserControl; its constructor loads the markup content.
 */
using System.Windows.Controls;

namespace PelteRa.Views.ToolPanes.Errors
{
    public partial class ErrorsListView : UserControl
    {
        public ErrorsListView()
        {
            InitializeComponent();
        }
    }
}
