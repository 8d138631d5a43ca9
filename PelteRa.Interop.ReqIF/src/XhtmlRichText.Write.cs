using System;
using System.Collections.Generic;
using System.Xml.Linq;
using PelteRa.Models.Common.RichText;

namespace PelteRa.Interop.ReqIF;

public static partial class XhtmlRichText
    {
    /// <summary>Determines the file extension and MIME content type of image data from its leading signature bytes.</summary>
    /// <param name="bytes">The raw image data.</param>
    /// <returns>The file extension and the MIME type; <c>bin</c> and <c>application/octet-stream</c> when the format is not recognised.</returns>
    private static (string Extension, string ContentType) SniffImageFormat(byte[] bytes)
        {
        // PNG needs more than 8 bytes; this is looser than the 24-byte check that reading its size
        // requires.
        if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            return ("png", "image/png");

        if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            return ("jpg", "image/jpeg");

        if (bytes.Length > 6 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
            return ("gif", "image/gif");

        if (bytes.Length > 2 && bytes[0] == 0x42 && bytes[1] == 0x4D)
            return ("bmp", "image/bmp");

        // Callers test for this content type to decide that the bytes are not an image.
        return ("bin", "application/octet-stream");
        }

    /// <summary>
    /// Writes a paragraph's alignment and indent as the <c>style</c> attribute of its element, using the
    /// <c>text-align</c> and <c>margin-left</c> declarations <see cref="ApplyParagraphStyle"/> reads back, joined by <c>;</c>.
    /// </summary>
    private static void AddParagraphStyle(XElement p, RichTextParagraph paragraph)
        {
        List<string> declarations = [];

        string? cssAlignment = paragraph.Alignment switch
            {
            ERichTextAlignment.Right => "right",
            ERichTextAlignment.Center => "center",
            ERichTextAlignment.Justify => "justify",
            _ => null,
            };

        if (cssAlignment is not null) declarations.Add("text-align:" + cssAlignment);
        // The indent is rounded to whole pixels, and no indent is written when it is zero or less.
        if (paragraph.Indent > 0) declarations.Add(FormattableString.Invariant($"margin-left:{Math.Round(paragraph.Indent)}px"));
        if (declarations.Count > 0) p.Add(new XAttribute("style", string.Join(";", declarations)));
        }
    }
