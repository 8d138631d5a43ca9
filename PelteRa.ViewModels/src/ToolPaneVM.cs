/*
 * Base for tool panes; it adds a visibility flag that notifies listeners only when its value
 * actually changes.
 */
namespace PelteRa.ViewModels
{
    public abstract class ToolPaneVM : WorkspacePaneVM
    {
        private bool m_isVisible;

        private protected ToolPaneVM(WorkspaceVM workspace) : base(workspace)
        {
        }

        public bool IsVisible
        {
            get => m_isVisible;
            set
            {
                if (m_isVisible == value) return;
                m_isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }
    }
}
