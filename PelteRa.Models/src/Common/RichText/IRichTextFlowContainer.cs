/*
 * Exposes its flow contents as an IListEx, the flow-content counterpart of the block container.
 */
using Utilities.DotNet.Collections;

namespace PelteRa.Models.Common.RichText
{
    public interface IRichTextFlowContainer
    {
        IListEx<IRichTextFlowContent> Contents { get; }
    }
}
