/*
 * Code-behind for a WPF UserControl whose constructor loads its markup-defined content.
 */
using System.Windows.Controls;

namespace PelteRa.Views.ToolPanes.ItemHistory
{
    public partial class ItemHistoryView : UserControl
    {
        public ItemHistoryView()
        {
            InitializeComponent();
        }
    }
}
