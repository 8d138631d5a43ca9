using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.ViewModels.Services.Clipboard;

/// <summary>
/// Application-wide in-memory clipboard for structured document items, so items can be
/// copied from one document and pasted into another. PelteRa's effect undo is
/// document-local, so this clipboard lets cross-document copy/paste work without
/// persisting anything to the system clipboard.
/// </summary>
public interface IDocumentItemClipboard
{
    /// <summary>
    /// Raised when the clipboard contents or cut state change, so paste commands can query HasItems
    /// again.
    /// </summary>
    event EventHandler? Changed;

    bool HasItems { get; }

    /// <summary>
    /// Null when nothing is held. Compare it with the paste target to tell a cross-document paste
    /// from a same-document one.
    /// </summary>
    IStructuredDocument? SourceDocument { get; }

    /// <summary>
    /// True when the last clipboard operation was a cut — the next paste is then
    /// a move: the source items are removed with the paste's own undo effect.
    /// </summary>
    bool IsCut { get; }

    /// <summary>
    /// The live source instances of the last cut operation, still attached to
    /// their source document; the client removes them within the paste's original
    /// transaction so one undo reverses both halves of the move.
    /// </summary>
    IReadOnlyList<IStructuredDocumentItem> CutOriginals { get; }

    /// <summary>
    /// All reference instances currently held by the clipboard (the clipboard copy
    /// plus the working intermediates created by linked-attribute bookkeeping).
    /// Pruned after every edit so references to deleted source items are released.
    /// </summary>
    IReadOnlyList<IStructuredDocumentItem> SourceReferences { get; }

    /// <summary>
    /// Set the clipboard contents (detached structured document items) along with the
    /// references to the source items (parents) and the document the items were copied from.
    /// </summary>
    void Set(IReadOnlyList<IStructuredDocumentItem> items, IReadOnlyList<IStructuredDocumentItem> sourceReferences, IStructuredDocument sourceDocument);

    /// <summary>
    /// Returns the detached copies. They stay available after MarkAsCopied, so repeated pastes read
    /// the same set.
    /// </summary>
    IReadOnlyList<IStructuredDocumentItem> Get();

    /// <summary>
    /// Switch the clipboard to cut semantics: the next paste removes the originals.
    /// </summary>
    void SetCut(IReadOnlyList<IStructuredDocumentItem> originals, IStructuredDocument sourceDocument);

    /// <summary>
    /// Called right after a paste: a cut clipboard downgrades to copy semantics
    /// (the removal was a one-shot) while the copies stay available for re-paste.
    /// </summary>
    void MarkAsCopied();

    /// <summary>
    /// Clears everything held, including the cut originals and source references, so no source item
    /// stays referenced.
    /// </summary>
    void Clear();
}
