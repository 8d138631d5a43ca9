using PelteRa.Models.Common.Documents;

namespace PelteRa.ViewModels.Services.Documents;

/// <summary>
/// Indexed by real model-object types.
/// Used to get fully-fledged document editors at end-user interaction.
/// </summary>
public interface IDocumentEditorProvider<TDocType>
    where TDocType : IDocument
{
    /// <summary>
    /// Create a view model for the editing of the given document.
    /// </summary>
    DocumentPaneVM CreateDocumentEditor(TDocType document, WorkspaceVM workspace);
}
