using PelteRa.Models.Components.StructuredDocuments;

namespace PelteRa.Services.Configuration;

/// <summary>Creates the level styles dialog. The dialog itself (WPF) lives in the client.</summary>
public interface ILevelStylesDialogCreator
{
    /// <summary>Show the level styles dialog for the given configuration.
    /// Returns true when OK was confirmed; changes are applied to the configuration in place.</summary>
    bool ShowDialog(IStructuredDocumentConfig configuration);
}
