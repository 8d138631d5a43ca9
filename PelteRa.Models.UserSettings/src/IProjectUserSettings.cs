using System;
using System.Collections.Generic;
using PelteRa.Models.UserSettings.Components.StructuredDocuments;
using PelteRa.Models.UserSettings.ProjectUserSettings.OpenDocuments.Implementation;
using PelteRa.Models.UserSettings.ProjectUserSettings.ProjectExplorer.Implementation;

namespace PelteRa.Models.UserSettings
{
    /// <summary>Project-owned user settings (open docs, explorer state, doc settings)</summary>
    public interface IProjectUserSettings
    {
        /// <summary>Settings of project explorer</summary>
        ProjectExplorerUserSettings ProjectExplorerSettings { get; }
        /// <summary>Settings of open documents</summary>
        OpenDocumentsUserSettings OpenDocumentsSettings { get; }
        /// <summary>Saves the project explorer settings</summary>
        void SaveProjectExplorerSettings();
        /// <summary>Saves the open documents settings</summary>
        void SaveOpenDocumentsSettings(IEnumerable<string> openDocumentIds);
        /// <summary>Saves the open documents settings including the active document (may be null)</summary>
        void SaveOpenDocumentsSettings(IEnumerable<string> openDocumentIds, string? activeDocumentId);

        /// <summary>Returns the UI settings of a structured document</summary>
        IStructuredDocumentUserSettings GetStructuredDocumentSettings(Guid documentId);
    }
}
