/*
 * Text direction for rich-text content, held as nullable in flow-content styles.
 */
namespace PelteRa.Models.Common.RichText
{
    public enum ERichTextFlowDirection
    {
        LeftToRight,
        RightToLeft
    }
}
