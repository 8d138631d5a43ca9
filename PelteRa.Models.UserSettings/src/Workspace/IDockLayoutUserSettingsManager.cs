using System.Collections.Generic;

namespace PelteRa.Models.UserSettings.Workspace
{
    /// <summary>Manages the pane layout of the currently opened workspace</summary>   
    public interface IWorkspaceUserSettings
    {
        /// <summary>Workspace is maximized in its saved state</summary>   
        bool IsMaximized { get; set; }
        /// <summary>Width of main window in px</summary>   
        uint Width { get; set; }
        /// <summary>Height of main window in px</summary>   
        uint Height { get; set; }
        /// <summary>Left position of main window on screen</summary>   
        double Left { get; set; }
        /// <summary>Top position of main window on screen</summary>   
        double Top { get; set; }
        /// <summary>All panes with their own specific settings</summary>   
        List<IPaneUserSettings> Panes { get; }
        /// <summary>Indicates whether a saved dock layout exists</summary>   
        bool HasLayout { get; }

    }

    /// <summary>Describes the layout of a pane</summary>   
    public interface IPaneUserSettings
    {
        /// <summary>State when user settings were last saved</summary>
        public bool IsHidden { get; }
        /// <summary>What pane is represented?</summary>
        public EPaneTypes Type { get; }
    }

    /// <summary>Read and write dock layout settings</summary>   
    public interface IDockLayoutUserSettingsManager
    {
        /// <summary>Loads the dock layout settings</summary>   
        string LoadLayoutXml();
        /// <summary>Saves the current dock layout settings as XML</summary>   
        void SaveLayoutXml(string avalonDockLayoutXml);
        /// <summary>Removes the stored dock layout</summary>   
        void ResetLayout();
    }
}
