/*
 * Code-behind for a WPF UserControl whose constructor loads its markup-defined content.
 */
using System.Windows.Controls;

namespace PelteRa.Views.ToolPanes.Assessment
{
    public partial class AssessmentPanelView : UserControl
    {
        public AssessmentPanelView()
        {
            InitializeComponent();
        }
    }
}
