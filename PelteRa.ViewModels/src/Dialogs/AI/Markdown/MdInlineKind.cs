/*
 * Kinds of inline Markdown spans, from plain text to links and images.
 */
namespace PelteRa.ViewModels.Dialogs.AI.Markdown;

public enum MdInlineKind
{
    Text,
    Bold,
    Italic,
    BoldItalic,
    Code,
    Strike,
    Link,
    Image
}
