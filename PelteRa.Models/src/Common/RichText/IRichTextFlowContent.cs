/*
 * Flow content that compacts itself and writes into an XElement, with a flag telling whether a run
 * may be flattened.
 */
using System.Xml.Linq;

namespace PelteRa.Models.Common.RichText
{
    public interface IRichTextFlowContent
    {
        void CompactContents();

        void SaveTo(XElement targetElement, bool canFlattenRun);
    }
}
