/*
 * A styled rich-text block that can compact its contents and write itself into a given XElement.
 */
using System.Xml.Linq;

namespace PelteRa.Models.Common.RichText
{
    public interface IRichTextBlock : IRichTextBlockStyleDef, IRichTextFlowContentStyleDef
    {
        void CompactContents();

        void SaveTo(XElement targetElement);
    }
}
