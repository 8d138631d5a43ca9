using System.Collections.Generic;

namespace PelteRa.ViewModels.Dialogs.AI.Markdown
{
  // The document model the chat's Markdown parser produces and the presenter renders (the
  // ViewModel computes, the View presents). Built on the Markdown subset an AI-assistant reply
  // actually uses:
  // - INLINE runs: plain text / inline code / **bold** / *italic* / [links](url) /
  //   images (![alt](url)) — the model only carries the url, presentation decides.
  // - BLOCKS: paragraph, headings (#..######), fenced code blocks (+ language label) and
  //   list items (nesting by indent depth, GFM task checkboxes).

  /// <summary>One inline run inside a paragraph/heading (nestable for emphasis).</summary>
  public sealed record MdInline(string Text, MdInlineKind Kind,
                                string Url = null,
                                IReadOnlyList<MdInline> Children = null);

  /// <summary>One item of a (possibly nested) list: nesting by indent depth, GFM task
  /// support by the [ ]/[x] marker (null for a plain item).</summary>
  public sealed record MdListItem(IReadOnlyList<MdInline> Inlines, int Level = 0,
                                  bool Ordered = false, bool? Checked = null);
}
