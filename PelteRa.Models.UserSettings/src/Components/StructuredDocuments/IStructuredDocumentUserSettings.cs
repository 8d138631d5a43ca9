using System.Collections.Generic;

namespace PelteRa.Models.UserSettings.Components.StructuredDocuments
{
    /// <summary>UI settings of one structured document (user level)</summary>
    public interface IStructuredDocumentUserSettings : IDocumentUserSettings
    {
        /// <summary>Name of the last-selected tabular view or null if none was remembered</summary>
        string? LastViewName { get; }
        /// <summary>Name of the last-selected user-owned tabular view or null if none was remembered</summary>
        string? LastUserViewName { get; }
        /// <summary>The custom column set with its widths; empty if none was remembered</summary>
        IReadOnlyList<(string Name, double Width)> CustomColumns { get; }
        /// <summary>The user views saved for this document</summary>
        IReadOnlyList<UserViewInfo> UserViews { get; }
        /// <summary>Remembers the applied shared view and forgets any custom column set</summary>
        void RememberSharedView(string viewName);
        /// <summary>Remembers the applied user view and forgets any custom column set</summary>
        void RememberUserView(string viewName);
        /// <summary>Remembers the custom column set and forgets any named view</summary>
        void RememberCustomColumns(IEnumerable<(string Name, double Width)> columns);
        /// <summary>Saves (overwrites) a user view under the given name, keeping its position in the list</summary>
        void SaveUserView(string name, IEnumerable<(string Name, double Width)> columns);
        /// <summary>Removes the user view with the given name if it exists</summary>
        void RemoveUserView(string name);
        /// <summary>Persists the settings</summary>
        void Save();
    }
}
