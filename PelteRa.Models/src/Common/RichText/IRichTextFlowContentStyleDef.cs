/*
 * Character-level style in which each nullable property can be left unset. HasNoStyle tests a
 * style as a whole, and StyleEquals compares it with another style in a single call.
 */
namespace PelteRa.Models.Common.RichText
{
    public interface IRichTextFlowContentStyleDef
    {
        bool? Bold { get; set; }

        bool? Italic { get; set; }

        bool? Underline { get; set; }

        double? FontSizeFactor { get;set; }

        ERichTextFlowDirection? FlowDirection { get; set; }

        string? FontFamily { get; set; }


        bool HasNoStyle { get; }


        bool StyleEquals(IRichTextFlowContentStyleDef other);
    }
}
