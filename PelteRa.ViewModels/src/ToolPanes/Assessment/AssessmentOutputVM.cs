/*
 * Wraps an assessment panel view model as a tool pane titled "Assessment Output"; the constructor
 * passes the workspace to the base pane and keeps the panel for binding.
 */
using PelteRa.ViewModels.ToolPanes;
using PelteRa.ViewModels.ToolPanes.Assessment;

namespace PelteRa.ViewModels.ToolPanes.Assessment
{
    public sealed class AssessmentOutputVM : ToolPaneVM
    {
        public override string Title => "Assessment Output";
        public override string ContentId => "Assessment Output";

        public AssessmentPanelVM Panel { get; }

        public AssessmentOutputVM(WorkspaceVM workspace, AssessmentPanelVM panel)
            : base(workspace)
        {
            this.Panel = panel;
        }
    }
}
