/*
 * Horizontal alignment choices for a rich-text block, which holds the value as nullable.
 */
namespace PelteRa.Models.Common.RichText
{
    public enum ERichTextAlignment
    {
        Left,
        Right,
        Center,
        Justify
    }
}
