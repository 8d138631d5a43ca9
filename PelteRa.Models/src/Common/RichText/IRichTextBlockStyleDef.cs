/*
 * Block-level style: a nullable alignment and a non-nullable indent, on top of flow-content
 * styling.
 */
namespace PelteRa.Models.Common.RichText
{
    public interface IRichTextBlockStyleDef : IRichTextFlowContentStyleDef
    {
        ERichTextAlignment? Alignment { get; set; }

        double Indent { get; set; }
    }
}
