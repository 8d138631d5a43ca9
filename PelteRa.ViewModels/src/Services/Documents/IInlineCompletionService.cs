using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.ViewModels.Services.Documents;

/// <summary>
/// Built by the active editor and forwarded by EditionContextsHostVM to the
/// singleton service. A provider per editor — not a global token scanner.
/// </summary>
public interface IInlineCompletionContextProvider
{
    /// <summary>Truthful capability flag; RichTextEditorVM may only opt in to
    /// the ghost hook when this is true.</summary>
    bool SupportsInlineCompletion { get; }

    /// <summary>
    /// Build a request from the caret-aware prefix (plain text up to the
    /// caret). Returns null when this editor has no inline completion to
    /// offer for the given prefix.
    /// </summary>
    InlineCompletionContext? BuildCompletionContext(string prefix);
}

/// <summary>
/// App-level service owning backend selection and orchestration.
/// Call-site stays zero-configuration: the service self-resolves the active
/// workspace via its constructor-injected WorkspacesVM.
/// </summary>
public interface IInlineCompletionService
{
    /// <summary>True whenever at least one completion backend is usable. The
    /// ghost hook is unpaired until a provider exists, so this also controls
    /// the ghost against a .NET-only build or an empty bundled catalog.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Ask the active workspace's completion provider for a suggestion.
    /// Returns null when nothing should be suggested. AI resolution depends
    /// on the completion provider still being active at the debounce-expiry.
    /// </summary>
    Task<string?> SuggestAsync(InlineCompletionContext context, CancellationToken cancellationToken);
}
