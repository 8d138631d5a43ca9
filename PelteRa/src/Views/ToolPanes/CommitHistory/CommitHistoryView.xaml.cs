/*
 * Code-behind for a WPF UserControl whose constructor loads its markup-defined content.
 */
using System.Windows.Controls;

namespace PelteRa.Views.ToolPanes.CommitHistory
{
    public partial class CommitHistoryView : UserControl
    {
        public CommitHistoryView()
        {
            InitializeComponent();
        }
    }
}
