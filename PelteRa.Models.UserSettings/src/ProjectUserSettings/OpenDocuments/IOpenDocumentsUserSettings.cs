using System.Collections.Generic;

namespace PelteRa.Models.UserSettings.ProjectUserSettings.OpenDocuments
{
    /// <summary>Interface to handle "open"-settings of structured documents</summary>
    public interface IOpenDocumentsUserSettings
    {
        /// <summary>List of "open"-document ids in their tab order</summary>
        List<string> OpenDocuments { get; }
        /// <summary>Id of the last-active document or null if none was remembered</summary>
        string? ActiveDocument { get; set; }
    }
}
