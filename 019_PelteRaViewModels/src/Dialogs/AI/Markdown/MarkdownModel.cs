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

  /// <summary>Kind of an <see cref="MdInline"/> run.</summary>
  public enum MdInlineKind
  {
    /// <summary>
    /// Bold and Italic runs can carry nested runs in Children, while Link and Image carry their
    /// target in Url.
    /// </summary>
    Text, Code, Bold, Italic, Link, Image,
  }

  /// <summary>One inline run inside a paragraph/heading (nestable for emphasis).</summary>
  public sealed record MdInline(string Text, MdInlineKind Kind,
                                string Url = null,
                                IReadOnlyList<MdInline> Children = null);

  /// <summary>A block-level element.</summary>
  public abstract record MdBlock;

  /// <summary>An ATX heading (#..######).</summary>
  public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Inlines) : MdBlock;

  /// <summary>A paragraph — consecutive non-empty, non-block lines folded.</summary>
  public sealed record MdParagraph(IReadOnlyList<MdInline> Inlines) : MdBlock;

  /// <summary>A fenced code block (``` / ~~~), with its language tag when given.</summary>
  public sealed record MdCode(string Language, string Text) : MdBlock;

  /// <summary>One item of a (possibly nested) list: nesting by indent depth, GFM task
  /// support by the [ ]/[x] marker (null for a plain item).</summary>
  public sealed record MdListItem(IReadOnlyList<MdInline> Inlines, int Level = 0,
                                  bool Ordered = false, bool? Checked = null);
}
