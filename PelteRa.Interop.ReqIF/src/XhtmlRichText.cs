using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PelteRa.Models.Common.RichText;
using Utilities.DotNet.Collections;

namespace PelteRa.Interop.ReqIF;

/// <summary>
/// Conversion between the ReqIF rich-text convention — a namespaced XHTML fragment, as ReqIF mandates for
/// <c>AttributeValueXHTML</c> — and the portable <see cref="RichTextSection"/> model.
/// XHTML is the ReqIF rich-text convention itself, so reading or writing it is a convention conversion, not an import: no
/// external converter (pandoc, etc.) is involved. Embedded images travel as <c>data:</c> URIs or as archive parts.
/// Constructs the portable model cannot carry drop with a <c>lossy</c> report.
///</summary>
public static partial class XhtmlRichText
    {
    /// <summary>
    /// Converts the parsed XHTML content of a <c>AttributeValueXHTML</c> element into a <see cref="RichTextSection"/>.
    /// Images referenced by archive path cannot be resolved here and are reported as <paramref name="lossy"/>; use the other overload to keep them.
    /// </summary>
    public static RichTextSection ToSection(XElement xhtml, out bool lossy) => ToSection(xhtml, null, out lossy);

    /// <summary>
    /// Converts the parsed XHTML content of a <c>AttributeValueXHTML</c> element into a <see cref="RichTextSection"/>.
    /// <paramref name="embeddedFiles"/> resolves <c>&lt;object data="..."&gt;</c> by archive path; data URIs are decoded
    /// either way. When it is <see langword="null"/>, images referenced by archive path are reported as
    /// <paramref name="lossy"/> instead.
    /// </summary>
    public static RichTextSection ToSection(XElement xhtml, IReadOnlyDictionary<string, byte[]>? embeddedFiles, out bool lossy)
        {
        RichTextSection root = new();
        bool isLossy = false;

        if (xhtml is not null)
            {
            RichTextParagraph paragraph = new();
            // The running paragraph is passed by reference because block elements flush it and
            // start a new one; the caller must flush whatever is left after the walk.
            AppendInto(root.Blocks, ref paragraph, xhtml, default, embeddedFiles, ref isLossy);
            FlushParagraph(root.Blocks, paragraph);
            }

        // A section always holds at least one block, so empty or null input yields a single empty
        // paragraph rather than no blocks.
        if (root.Blocks.Count == 0) root.Blocks.Add(new RichTextParagraph());

        lossy = isLossy;
        return root;
        }

    /// <summary>Converts a <see cref="RichTextSection"/> into its namespaced XHTML content element for a <c>AttributeValueXHTML</c>.</summary>
    public static XElement ToXhtml(RichTextSection section, out bool lossy)
        => ToXhtml(section, null, out lossy);

    /// <summary>
    /// Converts a <see cref="RichTextSection"/> into its namespaced XHTML content element. When
    /// <paramref name="embeddedFiles"/> is supplied, each image is added to it under an <c>images/</c> archive path and
    /// referenced here that way, matching how ReqIF archives carry attachments; when it is <see langword="null"/>, images
    /// are embedded inline as <c>data:</c> URIs.
    /// </summary>
    public static XElement ToXhtml(RichTextSection section, IDictionary<string, byte[]>? embeddedFiles, out bool lossy)
        {
        // Every element is created in the XHTML namespace; an unqualified name would land in no
        // namespace and not be read as XHTML content.
        XNamespace x = ReqIfReader.XHTML;
        XElement div = new(x + "div");
        bool isLossy = false;

        if (section is not null)
            foreach (IRichTextBlock block in section.Blocks)
                AppendBlock(div, block, x, embeddedFiles, ref isLossy);

        lossy = isLossy;
        return div;
        }

    /// <summary>Appends the XHTML for one block — it already holds any blocks nested in a cell, list item, or sub-section.</summary>
    private static void AppendBlock(XElement parent, IRichTextBlock block, XNamespace x, IDictionary<string, byte[]>? embeddedFiles, ref bool lossy)
        {
        if (block is RichTextParagraph paragraph)
            {
            XElement p = new(x + "p");
            AddParagraphStyle(p, paragraph);
            // Text style is resolved from the paragraph down, so each run writes only the markup
            // its merged style needs; a run inherits nothing from its XHTML parent beyond what is
            // written here.
            EffectiveStyle rootEffective = EffectiveStyle.Of(paragraph);
            foreach (IRichTextFlowContent content in paragraph.Contents)
                AppendFlow(p, content, x, embeddedFiles, ref lossy, rootEffective);
            parent.Add(p);
            }
        else if (block is RichTextList list)
            {
            XElement l = new(x + (list.ListType == ERichTextListType.Numbered ? "ol" : "ul"));
            foreach (RichTextListItem item in list.Items)
                {
                XElement li = new(x + "li");
                foreach (IRichTextBlock b in item.Blocks) AppendBlock(li, b, x, embeddedFiles, ref lossy);
                l.Add(li);
                }
            parent.Add(l);
            }
        else if (block is RichTextSection section)
            {
            // A nested section has no XHTML element of its own, so its blocks are written flat
            // into the parent and the nesting does not survive a round trip.
            foreach (IRichTextBlock b in section.Blocks) AppendBlock(parent, b, x, embeddedFiles, ref lossy);
            }
        else if (block is RichTextTable table)
            {
            XElement tableElement = new(x + "table");

            // Column widths travel as a colgroup; a column without a width gets a bare col.
            if (table.Columns.Any(c => c.Width > 0))
                {
                XElement colgroup = new(x + "colgroup");
                foreach (RichTextTableColumn column in table.Columns)
                    {
                    XElement col = new(x + "col");
                    // Widths are rounded to whole pixels, so 120.6 is written as 121px and reads
                    // back as 121.
                    if (column.Width > 0) col.Add(new XAttribute("style", FormattableString.Invariant($"width:{Math.Round(column.Width)}px")));
                    colgroup.Add(col);
                    }
                tableElement.Add(colgroup);
                }

            foreach (RichTextTableRow row in table.Rows)
                {
                XElement tr = new(x + "tr");
                foreach (RichTextTableCell cell in row.Cells)
                    {
                    XElement td = new(x + "td");
                    // A span of 1 is the HTML default and is left out; the reader maps a missing
                    // or invalid span back to 1.
                    if (cell.ColumnSpan > 1) td.Add(new XAttribute("colspan", cell.ColumnSpan.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    if (cell.RowSpan > 1) td.Add(new XAttribute("rowspan", cell.RowSpan.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    foreach (IRichTextBlock b in cell.Blocks) AppendBlock(td, b, x, embeddedFiles, ref lossy);
                    tr.Add(td);
                    }
                tableElement.Add(tr);
                }

            parent.Add(tableElement);
            }
        else
            {
            // An unknown model block: keep its text rather than dropping it.
            lossy = true;
            // The collected text is flattened, with table cells joined by " | ", so structure is
            // lost even when text survives.
            string text = CollectText(block);
            if (text.Length > 0) parent.Add(new XElement(x + "p", text));
            }
        }

    /// <summary>The visible text of a block, for preserving an unrecognised block as a plain paragraph.</summary>
    private static string CollectText(IRichTextBlock block)
        => block switch
            {
            RichTextParagraph p => string.Concat(p.Contents.Select(CollectFlowText)),
            RichTextSection s => string.Join(" ", s.Blocks.Select(CollectText).Where(t => t.Length > 0)),
            RichTextList l => string.Join(" ", l.Items.Select(i => string.Join(" ", i.Blocks.Select(CollectText)))),
            RichTextTable t => string.Join(" | ", t.Rows.SelectMany(r => r.Cells)
                .Select(c => string.Join(" ", c.Blocks.Select(CollectText))).Where(t => t.Length > 0)),
            _ => string.Empty,
            };

    private static string CollectFlowText(IRichTextFlowContent content)
        => content switch
            {
            RichTextRun r => r.Text,
            RichTextLineBreak => " ",
            RichTextSpan s => string.Concat(s.Contents.Select(CollectFlowText)),
            RichTextHyperlink h => string.Concat(h.Contents.Select(CollectFlowText)),
            _ => string.Empty,
            };

    private static void AppendFlow(XElement parent, IRichTextFlowContent content, XNamespace x,
        IDictionary<string, byte[]>? embeddedFiles, ref bool lossy, EffectiveStyle inherited)
        {
        switch (content)
            {
            case RichTextImage image when image.Content.Length > 0:
                {
                (string extension, string contentType) = SniffImageFormat(image.Content);
                string value;

                if (embeddedFiles is not null)
                    {
                    // ReqIF archives carry attachments as parts referenced from the content by path.
                    int next = embeddedFiles.Count;
                    string path;

                    do { path = $"images/image-{++next}.{extension}"; } while (embeddedFiles.ContainsKey(path));

                    // The caller's dictionary is changed here: it gains one entry per image
                    // written.
                    embeddedFiles[path] = image.Content;
                    value = path;
                    }
                else
                    value = "data:" + contentType + ";base64," + Convert.ToBase64String(image.Content);

                XElement o = new(x + "object",
                    new XAttribute("data", value),
                    new XAttribute("type", contentType));
                // Sizes are rounded to whole numbers, so 99.5 is written as 100.
                if (image.Width > 0) o.Add(new XAttribute("width", ((int)Math.Round(image.Width)).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                if (image.Height > 0) o.Add(new XAttribute("height", ((int)Math.Round(image.Height)).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // The fallback text keeps the object from being empty, but the reader takes it as
                // the label only when the attachment cannot be decoded.
                o.Add("Image");
                parent.Add(o);
                break;
                }
            case RichTextRun run:
                {
                EffectiveStyle e = inherited.MergedWith(run);
                object node = new XText(run.Text);
                // Nesting order is u inside i inside b inside span; the reader accepts any order,
                // so only this order is written.
                if (e.Underline) node = new XElement(x + "u", node);
                if (e.Italic) node = new XElement(x + "i", node);
                if (e.Bold) node = new XElement(x + "b", node);
                string? wrappedFontSize = e.FontSizeCss();
                if (wrappedFontSize is not null)
                    node = new XElement(x + "span", new XAttribute("style", wrappedFontSize), node);
                parent.Add(node);
                break;
                }
            case RichTextLineBreak:
                parent.Add(new XElement(x + "br"));
                break;
            // Only targets starting with "http" (which also covers https) are written as links;
            // the match ignores case.
            case RichTextHyperlink link when link.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase):
                {
                XElement a = new(x + "a", new XAttribute("href", link.Target));
                EffectiveStyle effective = inherited.MergedWith(link);
                foreach (IRichTextFlowContent inner in link.Contents) AppendFlow(a, inner, x, embeddedFiles, ref lossy, effective);
                parent.Add(a);
                break;
                }
            case RichTextHyperlink link:
                lossy = true; // a non-HTTP target cannot be carried as an XHTML link, so only its styled content is kept inline
                EffectiveStyle effectiveLink = inherited.MergedWith(link);
                // Content goes into the parent, not into a link, so the text and its style remain
                // but the target is lost.
                foreach (IRichTextFlowContent inner in link.Contents) AppendFlow(parent, inner, x, embeddedFiles, ref lossy, effectiveLink);
                break;
            case RichTextSpan span:
                {
                EffectiveStyle effective = inherited.MergedWith(span);
                foreach (IRichTextFlowContent inner in span.Contents) AppendFlow(parent, inner, x, embeddedFiles, ref lossy, effective);
                break;
                }
            default:
                // An image with no bytes lands here rather than in the image case, because that
                // case requires content.
                lossy = true; // an empty image or an unknown flow content
                break;
            }
        }
}
