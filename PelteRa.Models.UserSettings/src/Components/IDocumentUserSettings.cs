namespace PelteRa.Models.UserSettings.Components
{
    /// <summary>UI settings of one document (user level); base of the document-kind specific settings</summary>
    public interface IDocumentUserSettings
    {
    }
}
