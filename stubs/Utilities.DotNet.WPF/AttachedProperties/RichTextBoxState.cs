// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// Snapshot of a rich text box: its content, in the form <typeparamref name="T"/> the manager keeps, and
/// the caret offset from the start of the document.
/// </summary>
public sealed record RichTextBoxState<T>(T Content, int CaretOffset);
