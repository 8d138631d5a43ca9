namespace PelteRa.ViewModels.Workspace;

/// <summary>
/// Implemented by document panes that have an attribute configuration pane.
/// </summary>
public interface IDocumentWithConfigurationPaneVM
{
    /// <summary>
    /// Navigate to the configuration pane to edit the attributes definitions.
    /// </summary>
    void ShowConfiguration();
}
