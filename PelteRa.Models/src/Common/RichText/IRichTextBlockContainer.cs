/*
 * Exposes the blocks it holds as an IListEx of rich-text blocks.
 */
using Utilities.DotNet.Collections;

namespace PelteRa.Models.Common.RichText
{
    public interface IRichTextBlockContainer
    {
        IListEx<IRichTextBlock> Blocks { get; }
    }
}
