/*
 * The two kinds of rich-text list: bullet and numbered.
 */
namespace PelteRa.Models.Common.RichText
{
    public enum ERichTextListType
    {
        Bullet,
        Numbered
    }
}
