/*
 * Code-behind for a WPF UserControl whose constructor loads its markup-defined content.
 */
using System.Windows.Controls;

namespace PelteRa.Views.ToolPanes.PendingChanges
{
    public partial class PendingChangesView : UserControl
    {
        public PendingChangesView()
        {
            InitializeComponent();
        }
    }
}
