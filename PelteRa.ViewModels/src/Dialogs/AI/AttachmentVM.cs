using System.Windows.Input;

namespace PelteRa.ViewModels.Dialogs.AI;

/// <summary>
/// One file queued in the AI pane for the next send, shown as a chip under the input box.
/// Images and scanned PDFs travel as base64 attachments; everything else is inlined as text.
/// </summary>
public sealed class AttachmentVM
{
    #region Public properties

    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// The file the attachment was read from; empty for images embedded in a document.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Sent as text: <see cref="TextContent"/> is inlined after the message.
    /// </summary>
    public bool IsText { get; set; }

    public string TextContent { get; set; } = string.Empty;

    /// <summary>
    /// Sent as a binary image: <see cref="MediaType"/> and <see cref="Base64Data"/> are set.
    /// </summary>
    public bool IsImage { get; set; }

    /// <summary>
    /// Sent as a binary PDF document (no text layer could be extracted).
    /// </summary>
    public bool IsPdf { get; set; }

    /// <summary>
    /// An image embedded in an attached document: sent with the request, never shown as a chip.
    /// </summary>
    public bool IsHidden { get; set; }

    public string MediaType { get; set; } = string.Empty;

    public string Base64Data { get; set; } = string.Empty;

    public ICommand? RemoveCommand { get; set; }

    /// <summary>
    /// The hidden attachments that belong to this one and are removed together with it.
    /// </summary>
    public List<AttachmentVM> Linked { get; } = new();

    #endregion
}
