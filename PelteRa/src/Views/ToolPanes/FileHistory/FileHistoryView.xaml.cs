/*
 * Code-behind for a WPF UserControl whose constructor loads its markup-defined content.
 */
using System.Windows.Controls;

namespace PelteRa.Views.ToolPanes.FileHistory
{
    public partial class FileHistoryView : UserControl
    {
        public FileHistoryView()
        {
            InitializeComponent();
        }
    }
}
