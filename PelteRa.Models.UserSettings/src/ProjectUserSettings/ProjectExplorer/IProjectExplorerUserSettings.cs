using System.Collections.Generic;

namespace PelteRa.Models.UserSettings.ProjectUserSettings.ProjectExplorer
{
    /// <summary>Interface to handle project explorer settings</summary>
    public interface IProjectExplorerUserSettings
    {
        /// <summary>Collection of node settings</summary>
        List<INodeUserSettings> Nodes { get; }
    }

    /// <summary>Interface for node specific settings in project explorer</summary>
    public interface INodeUserSettings
    {
        /// <summary>Relative path to node</summary>
        string Path { get; }
        /// <summary>The node is expanded</summary>
        bool IsExpanded { get; }
    }
}
