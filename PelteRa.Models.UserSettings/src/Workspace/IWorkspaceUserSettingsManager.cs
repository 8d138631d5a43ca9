using System.Windows;

namespace PelteRa.Models.UserSettings.Workspace
{
    /// <summary>Describes a pane on startup</summary>   
    public enum EPaneTypes
    {
        /// <summary>Which project explorer to use</summary>
        ProjectExplorer,
        /// <summary>Which error list to use</summary>
        Errors,
    }

    /// <summary>Provides user's workspace specific settings</summary>  
    public interface IWorkspaceUserSettingsManager
    {
        /// <summary>Current workspace settings</summary> 
        public IWorkspaceUserSettings? WorkspaceSettings { get; }
        /// <summary>Read workspace settings</summary>   
        IWorkspaceUserSettings LoadWorkspaceSettings();
        /// <summary>Save location and size of the window and the dock layout</summary>   
        void SaveWorkspaceLayout(Window mainWindow);
        /// <summary>Restore the dock layout and apply it</summary> 
        void RestoreWorkspaceLayout(Window mainWindow);
    }
}
