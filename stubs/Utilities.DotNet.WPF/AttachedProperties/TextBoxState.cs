// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// Snapshot of a text box: its text, caret and selection. Two snapshots are equal when all of these are.
/// </summary>
public sealed record TextBoxState(string Text, int CaretIndex, int SelectionStart, int SelectionLength);
