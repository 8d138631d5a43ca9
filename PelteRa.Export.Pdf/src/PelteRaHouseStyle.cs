/*
 * Defines the look of MigraDoc PDF output from one set of fonts, greys, rules and margins held as
 * static members. ApplyStyles registers the named paragraph styles on a Document; Styled and
 * AddStyled only attach those names, so ApplyStyles must already have run on the same document.
 * SetupPage sets each section's page format and margins, and AddRunningMatter reads them back to
 * place its tab stops, so SetupPage runs first. AddCover, AddTableOfContents, StyleTable and
 * StyleHeaderRow build or dress content with those styles and colours. PrintableWidth and
 * PrintableHeight compute the area inside the house margins from fixed page sizes in points.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PelteRa.Export.Pdf
{
    /// <summary>
    /// The shared visual identity of the PDF documents this library produces.
    ///
    /// <para>
    /// This is a deliberate house style, not a report designer: one font family throughout,
    /// near-black text, thin grey rules, a muted grey register for captions and running matter,
    /// and no colour of any meaning. Reports are read as printed paper, so nothing should hinge
    /// on colour — the emphasis is place, type weight and the rules around it.
    /// </para>
    /// </summary>
    public static class PelteRaHouseStyle
    {
        /// <summary>
        /// These are the style names ApplyStyles defines on a document. Paragraphs refer to them by
        /// these strings.
        /// </summary>
        public const string STYLE_TABLE_BODY = "TableBody";
        public const string STYLE_TABLE_HEADER = "TableHeader";
        public const string STYLE_HEADING_1 = "Heading1";
        public const string STYLE_HEADING_2 = "Heading2";
        public const string STYLE_HEADING_3 = "Heading3";

        // Cover, running and supporting matter — document structure, not content.
        public const string STYLE_COVER_TITLE = "CoverTitle";
        public const string STYLE_COVER_SUBTITLE = "CoverSubtitle";
        public const string STYLE_COVER_META = "CoverMeta";
        public const string STYLE_RUNNING = "RunningHeader";
        public const string STYLE_FOOTER = "Footer";
        public const string STYLE_CAPTION = "Caption";
        public const string STYLE_MUTED = "Muted";
        public const string STYLE_TOC_TITLE = "TocTitle";
        public const string STYLE_TOC_ENTRY = "TocEntry";

        /// <summary>
        /// This is the family set on Normal. Each style ApplyStyles creates derives from Normal
        /// directly or through Heading1 or RunningHeader, so it inherits this family.
        /// </summary>
        public const string FONT_FAMILY = "Arial";

        public const double DEFAULT_TABLE_BODY_SIZE = 9.0;
        /// <summary>
        /// Apart from serving as a body size, this value fixes Heading1's space before, the cover
        /// metadata size, the TOC title's space after and the TOC entry size. None of these follow
        /// bodySize.
        /// </summary>
        public const double DEFAULT_REPORT_BODY_SIZE = 10.0;
        /// <summary>
        /// Left and right cell padding in points, applied by StyleTable.
        /// </summary>
        public const double TABLE_CELL_PADDING = 5.0;

        /// <summary>
        /// Embedded so the library draws its own cover without reaching into the host
        /// application's assembly.
        /// </summary>
        private const string LogoResourceName = "PelteRa.Export.Pdf.Resources.VallarixLogo.png";

        /// <summary>
        /// Sets Normal from bodySize and then fetches or creates every other style through Define,
        /// so a second call on the same document updates the same styles rather than adding
        /// duplicates. Spacing that is multiplied scales with bodySize: with 10, Normal gets 3.5 pt
        /// after and TableBody 2.5 pt. Headings, cover and TOC sizes stay fixed.
        /// </summary>
        public static void ApplyStyles(Document document, double bodySize)
        {
            // Normal is taken as already present on the document; all other styles build on it.
            Style normal = document.Styles["Normal"]!;
            normal.Font.Name = FONT_FAMILY;
            normal.Font.Size = Unit.FromPoint(bodySize);
            normal.Font.Color = TextColor;
            normal.ParagraphFormat.SpaceBefore = Unit.Zero;
            normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(bodySize * 0.35);

            Define(document, STYLE_TABLE_BODY, "Normal").ParagraphFormat.SpaceAfter = Unit.FromPoint(bodySize * 0.25);

            Style header = Define(document, STYLE_TABLE_HEADER, "Normal");
            header.Font.Bold = true;
            // Explicit size, so the header does not depend on inheriting Normal's.
            header.Font.Size = Unit.FromPoint(bodySize);
            header.ParagraphFormat.SpaceAfter = Unit.Zero;

            // Heading1 keeps with the next paragraph and carries outline level 1. Heading2 and
            // Heading3 are based on it, so they inherit bold and KeepWithNext and override only
            // size, spacing, level and (for Heading3) italic.
            Style h1 = Define(document, STYLE_HEADING_1, "Normal");
            h1.Font.Size = Unit.FromPoint(14);
            h1.Font.Bold = true;
            h1.ParagraphFormat.SpaceBefore = Unit.FromPoint(DEFAULT_REPORT_BODY_SIZE);
            h1.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);
            h1.ParagraphFormat.KeepWithNext = true;
            h1.ParagraphFormat.OutlineLevel = OutlineLevel.Level1;

            Style h2 = Define(document, STYLE_HEADING_2, STYLE_HEADING_1);
            h2.Font.Size = Unit.FromPoint(12);
            h2.ParagraphFormat.SpaceBefore = Unit.FromPoint(8);
            h2.ParagraphFormat.SpaceAfter = Unit.FromPoint(4);
            h2.ParagraphFormat.OutlineLevel = OutlineLevel.Level2;

            Style h3 = Define(document, STYLE_HEADING_3, STYLE_HEADING_1);
            h3.Font.Size = Unit.FromPoint(11);
            h3.Font.Italic = true;
            h3.ParagraphFormat.SpaceBefore = Unit.FromPoint(6);
            h3.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);
            h3.ParagraphFormat.OutlineLevel = OutlineLevel.Level3;

            Style coverTitle = Define(document, STYLE_COVER_TITLE, "Normal");
            coverTitle.Font.Size = Unit.FromPoint(24);
            coverTitle.Font.Bold = true;
            coverTitle.ParagraphFormat.Alignment = ParagraphAlignment.Left;
            coverTitle.ParagraphFormat.SpaceBefore = Unit.FromCentimeter(1.0);
            coverTitle.ParagraphFormat.SpaceAfter = Unit.FromPoint(6);

            Style coverSubtitle = Define(document, STYLE_COVER_SUBTITLE, "Normal");
            coverSubtitle.Font.Size = Unit.FromPoint(13);
            coverSubtitle.Font.Color = MutedColor;
            coverSubtitle.ParagraphFormat.SpaceAfter = Unit.FromPoint(18);

            Style coverMeta = Define(document, STYLE_COVER_META, "Normal");
            coverMeta.Font.Size = Unit.FromPoint(DEFAULT_REPORT_BODY_SIZE);
            coverMeta.ParagraphFormat.SpaceAfter = Unit.Zero;

            Style running = Define(document, STYLE_RUNNING, "Normal");
            running.Font.Size = Unit.FromPoint(8);
            running.Font.Color = MutedColor;
            running.ParagraphFormat.SpaceAfter = Unit.Zero;
            // Footer is based on RunningHeader with nothing changed, so it shares the 8 pt muted
            // look.
            Define(document, STYLE_FOOTER, STYLE_RUNNING);

            Style caption = Define(document, STYLE_CAPTION, "Normal");
            // Never below 7.5 pt: bodySize 9 gives 8 pt, and bodySize 8 gives 7.5 pt rather than
            // 7.
            caption.Font.Size = Unit.FromPoint(System.Math.Max(7.5, bodySize - 1));
            caption.Font.Color = MutedColor;
            caption.Font.Italic = true;
            caption.ParagraphFormat.SpaceBefore = Unit.FromPoint(4);
            caption.ParagraphFormat.SpaceAfter = Unit.FromPoint(2);

            Style muted = Define(document, STYLE_MUTED, "Normal");
            muted.Font.Size = Unit.FromPoint(System.Math.Max(7.5, bodySize - 1));
            muted.Font.Color = MutedColor;

            // Based on Heading1 for size, weight and spacing, but the outline level is set back to
            // body text so the contents title is not given Heading1's level 1.
            Style tocTitle = Define(document, STYLE_TOC_TITLE, STYLE_HEADING_1);
            tocTitle.ParagraphFormat.OutlineLevel = OutlineLevel.BodyText;
            tocTitle.ParagraphFormat.SpaceAfter = Unit.FromPoint(DEFAULT_REPORT_BODY_SIZE);

            Style tocEntry = Define(document, STYLE_TOC_ENTRY, "Normal");
            tocEntry.Font.Size = Unit.FromPoint(DEFAULT_REPORT_BODY_SIZE);
            tocEntry.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);
        }

        /// <summary>
        /// Any size other than Letter falls back to A4. Content pages get the house top and bottom
        /// margins (2.2 cm and 1.8 cm); other pages, such as a cover, get 2 cm on both. Side
        /// margins are the same either way.
        /// </summary>
        public static void SetupPage(Section section, EPdfPageSize pageSize, bool landscape, bool contentPage)
        {
            PageSetup setup = section.PageSetup;
            setup.PageFormat = pageSize == EPdfPageSize.Letter ? PageFormat.Letter : PageFormat.A4;
            setup.Orientation = landscape ? Orientation.Landscape : Orientation.Portrait;
            setup.LeftMargin = SideMargin;
            setup.RightMargin = SideMargin;
            setup.TopMargin = contentPage ? TopMargin : Unit.FromCentimeter(2.0);
            setup.BottomMargin = contentPage ? BottomMargin : Unit.FromCentimeter(2.0);
            setup.HeaderDistance = Unit.FromCentimeter(0.8);
            setup.FooterDistance = Unit.FromCentimeter(0.7);
        }

        /// <summary>
        /// Printable width in points for <paramref name="pageSize"/> and orientation, i.e. what a
        /// TOC dot-leader tab must be set to reach the right margin.
        /// </summary>
        public static double PrintableWidth(EPdfPageSize pageSize, bool landscape)
        {
            (double width, double height) = PageDimensions(pageSize);
            // Landscape swaps the axes. With 1.5 cm ≈ 42.52 pt per side, Letter portrait gives 612
            // − 85.04 ≈ 526.96 pt, and A4 portrait 595.28 − 85.04 ≈ 510.24 pt. This uses
            // SideMargin, not a section's own margins.
            double pageWidth = landscape ? height : width;
            return pageWidth - 2 * SideMargin.Point;
        }

        /// <summary>
        /// Printable height in points for <paramref name="pageSize"/> and orientation.
        /// </summary>
        public static double PrintableHeight(EPdfPageSize pageSize, bool landscape)
        {
            (double width, double height) = PageDimensions(pageSize);
            // Uses the content-page margins (≈ 62.36 + 51.02 pt): A4 portrait gives 841.89 −
            // 113.39 ≈ 728.5 pt, and Letter portrait 792 − 113.39 ≈ 678.6 pt.
            double pageHeight = landscape ? width : height;
            return pageHeight - TopMargin.Point - BottomMargin.Point;
        }

        /// <summary>
        /// Lays the cover out top to bottom: a 4.5 cm spacer, the logo if the resource loads, a
        /// rule, the title, then the subtitle, metadata table and footnote. Each of the last three
        /// is skipped when blank or empty.
        /// </summary>
        public static void AddCover(Section section, PdfCoverModel cover)
        {
            section.AddParagraph().Format.SpaceBefore = Unit.FromCentimeter(4.5);

            Paragraph logoParagraph = section.AddParagraph();
            logoParagraph.Format.Alignment = ParagraphAlignment.Left;
            byte[]? logo = LoadLogo();
            // With no logo, the paragraph stays empty and the rest of the cover keeps its
            // position.
            if (logo is not null)
            {
                // The image is taken from the bytes in memory, so the embedded resource never
                // has to be written to disk.
                MigraDocCore.DocumentObjectModel.Shapes.Image image = logoParagraph.AddImage(PelteRa.Export.ExportImageSource.FromBytes(logo));
                image.Width = Unit.FromCentimeter(4.2);
                image.LockAspectRatio = true;
            }

            // An empty paragraph whose 2 pt bottom border draws the rule. The 2 pt font keeps the
            // paragraph's own line height close to the border's thickness.
            Paragraph rule = section.AddParagraph();
            rule.Format.SpaceBefore = Unit.FromCentimeter(0.6);
            rule.Format.SpaceAfter = Unit.Zero;
            rule.Format.Borders.Bottom.Width = Unit.FromPoint(2);
            rule.Format.Borders.Bottom.Color = BrandColor;
            rule.Format.Font.Size = Unit.FromPoint(2);

            // The title, bold black; then the subtitle, muted; then the metadata table.
            Paragraph title = AddStyled(section, cover.Title, STYLE_COVER_TITLE);
            // Keeps the title on the same page as the paragraph or table after it.
            title.Format.KeepWithNext = true;

            if (!string.IsNullOrWhiteSpace(cover.Subtitle))
            {
                AddStyled(section, cover.Subtitle!, STYLE_COVER_SUBTITLE);
            }

            if (cover.Metadata.Count > 0)
            {
                Table table = section.AddTable();
                table.Borders.Visible = false;
                table.LeftPadding = Unit.Zero;
                table.RightPadding = Unit.FromPoint(6);
                table.TopPadding = Unit.FromPoint(3);
                table.BottomPadding = Unit.FromPoint(3);
                // The two columns total 3.6 + 12.4 = 16 cm, which fits inside the 18 cm printable
                // width of A4 portrait with 1.5 cm side margins.
                const double valueColumn = 12.4;
                table.AddColumn(Unit.FromCentimeter(3.6));
                table.AddColumn(Unit.FromCentimeter(valueColumn));
                foreach (KeyValuePair<string, string> item in cover.Metadata)
                {
                    Row row = table.AddRow();
                    row.VerticalAlignment = VerticalAlignment.Top;
                    row.Borders.Bottom.Width = Unit.FromPoint(0.25);
                    row.Borders.Bottom.Color = LightRuleColor;
                    // Labels take the muted grey over the CoverMeta style; values keep the text
                    // colour inherited from Normal.
                    Styled(row.Cells[0].AddParagraph(item.Key), STYLE_COVER_META).Format.Font.Color = MutedColor;
                    Styled(row.Cells[1].AddParagraph(item.Value), STYLE_COVER_META);
                }
            }

            if (!string.IsNullOrWhiteSpace(cover.Footnote))
            {
                AddStyled(section, cover.Footnote!, STYLE_MUTED).Format.SpaceBefore = Unit.FromCentimeter(1.2);
            }
        }

        /// <summary>
        /// Builds the section's primary header and footer. Page numbering restarts at 1 for this
        /// section, and the footer total counts only this section's pages, so a cover in its own
        /// section is left out of both.
        /// </summary>
        public static void AddRunningMatter(Section section, PdfRunningModel running)
        {
            section.PageSetup.StartingNumber = 1;

            // Measured from the section's own page format, orientation and margins, so the right
            // tab lands on the right margin even when the margins differ from SideMargin. Letter
            // portrait with house margins gives ≈ 526.96 pt.
            double printableWidth = PrintableWidthFromSetup(section.PageSetup);

            HeaderFooter header = section.Headers.Primary;
            Paragraph headerText = Styled(header.AddParagraph(running.HeaderLeft), STYLE_RUNNING);
            headerText.Format.TabStops.ClearAll();
            // A right-aligned tab at the full width puts HeaderRight flush against the right
            // margin, with HeaderLeft at the left.
            headerText.Format.TabStops.AddTabStop(Unit.FromPoint(printableWidth), TabAlignment.Right);
            if (!string.IsNullOrEmpty(running.HeaderRight))
            {
                headerText.AddTab();
                headerText.AddText(running.HeaderRight!);
            }
            headerText.Format.Borders.Bottom.Width = Unit.FromPoint(0.75);
            headerText.Format.Borders.Bottom.Color = BrandColor;
            headerText.Format.Borders.DistanceFromBottom = Unit.FromPoint(3);

            if (!string.IsNullOrEmpty(running.Watermark))
            {
                // The frame lives in the header but is positioned against the page centre, so it
                // appears mid-page on every page that uses this header. WrapStyle.Through keeps
                // body text from flowing around it.
                MigraDocCore.DocumentObjectModel.Shapes.TextFrame watermark = header.AddTextFrame();
                watermark.RelativeHorizontal = MigraDocCore.DocumentObjectModel.Shapes.RelativeHorizontal.Page;
                watermark.RelativeVertical = MigraDocCore.DocumentObjectModel.Shapes.RelativeVertical.Page;
                watermark.Left = MigraDocCore.DocumentObjectModel.Shapes.ShapePosition.Center;
                watermark.Top = MigraDocCore.DocumentObjectModel.Shapes.ShapePosition.Center;
                watermark.Width = Unit.FromCentimeter(18);
                watermark.Height = Unit.FromCentimeter(4);
                watermark.WrapFormat.Style = MigraDocCore.DocumentObjectModel.Shapes.WrapStyle.Through;
                Paragraph watermarkParagraph = watermark.AddParagraph(running.Watermark!);
                watermarkParagraph.Format.Alignment = ParagraphAlignment.Center;
                watermarkParagraph.Format.Font.Size = Unit.FromPoint(72);
                watermarkParagraph.Format.Font.Bold = true;
                watermarkParagraph.Format.Font.Color = WatermarkColor;
            }

            // The footer has three zones: FooterLeft at the left, "Page n of m" on a centre tab at
            // half the width, and FooterRight on a right tab at the full width. For 526.96 pt, the
            // centre tab sits at ≈ 263.48 pt.
            Paragraph footer = Styled(section.Footers.Primary.AddParagraph(string.Empty), STYLE_FOOTER);
            footer.Format.TabStops.ClearAll();
            footer.Format.TabStops.AddTabStop(Unit.FromPoint(printableWidth / 2), TabAlignment.Center);
            footer.Format.TabStops.AddTabStop(Unit.FromPoint(printableWidth), TabAlignment.Right);
            footer.Format.Borders.Top.Width = Unit.FromPoint(0.25);
            footer.Format.Borders.Top.Color = LightRuleColor;
            footer.Format.Borders.DistanceFromTop = Unit.FromPoint(3);

            footer.AddText(running.FooterLeft);
            footer.AddTab();
            footer.AddText("Page ");
            footer.AddPageField();
            footer.AddText(" of ");
            footer.AddSectionPagesField();
            footer.AddTab();
            if (!string.IsNullOrEmpty(running.FooterRight))
            {
                footer.AddText(running.FooterRight!);
            }
        }

        /// <summary>
        /// Writes a "Contents" title, then one paragraph per entry. Each holds the title as a link
        /// to the entry's bookmark, a dot-leader tab reaching printableWidth, and a page reference
        /// to the same bookmark, which is filled in when the document is rendered.
        /// </summary>
        public static void AddTableOfContents(Section section, IReadOnlyList<PdfTocEntry> entries, double printableWidth)
        {
            AddStyled(section, "Contents", STYLE_TOC_TITLE);
            foreach (PdfTocEntry entry in entries)
            {
                Paragraph row = AddStyled(section, string.Empty, STYLE_TOC_ENTRY);
                // The indent grows 12 pt per level below 1: level 1 sits at 0 pt, level 2 at 12 pt
                // and level 3 at 24 pt.
                row.Format.LeftIndent = Unit.FromPoint(12 * (entry.Level - 1));
                row.Format.TabStops.ClearAll();
                row.Format.TabStops.AddTabStop(Unit.FromPoint(printableWidth), TabAlignment.Right, TabLeader.Dots);
                // Only level-1 entries are bold.
                if (entry.Level == 1)
                {
                    row.Format.Font.Bold = true;
                }
                row.AddHyperlink(entry.Bookmark).AddText(entry.Title);
                row.AddTab();
                row.AddPageRefField(entry.Bookmark);
            }
        }

        /// <summary>
        /// Box a table: thin rules between every row and column, with heavier rules along the
        /// top and bottom edges.
        /// </summary>
        public static void StyleTable(Table table)
        {
            // Every border is first set thin and light; the top and bottom edges are then given
            // the darker 0.5 pt rule.
            table.Borders.Visible = true;
            table.Borders.Color = LightRuleColor;
            table.Borders.Width = Unit.FromPoint(0.25);
            table.Borders.Top.Color = RuleColor;
            table.Borders.Top.Width = Unit.FromPoint(0.5);
            table.Borders.Bottom.Color = RuleColor;
            table.Borders.Bottom.Width = Unit.FromPoint(0.5);
            table.LeftPadding = Unit.FromPoint(TABLE_CELL_PADDING);
            table.RightPadding = Unit.FromPoint(TABLE_CELL_PADDING);
            table.TopPadding = Unit.FromPoint(3);
            table.BottomPadding = Unit.FromPoint(3);
            table.Rows.LeftIndent = Unit.Zero;
        }

        public static void StyleHeaderRow(Row row)
        {
            // HeadingFormat makes MigraDoc repeat this row at the top of each page when the table
            // breaks across pages.
            row.HeadingFormat = true;
            row.Shading.Color = HeaderFillColor;
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Borders.Bottom.Width = Unit.FromPoint(0.75);
            row.Borders.Bottom.Color = RuleColor;
        }

        /// <summary>
        /// Reads the embedded logo into a byte array. A missing resource or any exception returns
        /// null, and AddCover then leaves the logo out.
        /// </summary>
        public static byte[]? LoadLogo()
        {
            try
            {
                using Stream? stream = typeof(PelteRaHouseStyle).Assembly.GetManifestResourceStream(LogoResourceName);
                if (stream is null)
                {
                    return null;
                }
                using MemoryStream buffer = new();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Styled and AddStyled only set the style name; its look comes from ApplyStyles having
        /// defined that name on the same document. Both return the paragraph so that format changes
        /// can be chained.
        /// </summary>
        public static Paragraph Styled(Paragraph paragraph, string style)
        {
            paragraph.Style = style;
            return paragraph;
        }

        public static Paragraph AddStyled(Section section, string text, string style)
        {
            Paragraph paragraph = section.AddParagraph(text);
            paragraph.Style = style;
            return paragraph;
        }

        private static Style Define(Document document, string name, string baseName)
        {
            // Returns the existing style of that name if there is one, leaving its base as it was.
            // Otherwise it adds a new style based on baseName. The caller sets properties either
            // way.
            return document.Styles[name] ?? document.Styles.AddStyle(name, baseName);
        }

        private static (double width, double height) PageDimensions(EPdfPageSize pageSize)
        {
            // Page sizes in points: Letter is 8.5 × 11 in at 72 pt per inch, and A4 is 210 × 297
            // mm.
            return pageSize == EPdfPageSize.Letter ? (612, 792) : (595.276, 841.89);
        }

        private static double PrintableWidthFromSetup(PageSetup setup)
        {
            // Any page format other than Letter is treated as A4, matching SetupPage.
            EPdfPageSize pageSize = setup.PageFormat == PageFormat.Letter ? EPdfPageSize.Letter : EPdfPageSize.A4;
            bool landscape = setup.Orientation == Orientation.Landscape;
            (double width, double height) = PageDimensions(pageSize);
            double pageWidth = landscape ? height : width;
            return pageWidth - setup.LeftMargin.Point - setup.RightMargin.Point;
        }

        /// <summary>
        /// The text colour is set on Normal, so every style ApplyStyles creates inherits it unless
        /// it is overridden, as the muted styles are.
        /// </summary>
        public static Color TextColor { get; } = new(30, 30, 30);

        /// <summary>Captions, metadata labels, folios - the muted grey register.</summary>
        public static Color MutedColor { get; } = new(107, 107, 107);

        /// <summary>
        /// RuleColor is used for table top and bottom edges and under header rows. LightRuleColor
        /// is used for inner table lines, cover metadata rows and the footer rule.
        /// </summary>
        public static Color RuleColor { get; } = new(176, 176, 176);

        public static Color LightRuleColor { get; } = new(216, 216, 216);

        /// <summary>
        /// The fill StyleHeaderRow puts behind header rows.
        /// </summary>
        public static Color HeaderFillColor { get; } = new(232, 232, 232);

        public static Color HeadingFillColor { get; } = new(244, 244, 244);

        /// <summary>
        /// The faint shading band on alternate rows of a data grid.
        /// </summary>
        public static Color ZebraFillColor { get; } = new(247, 247, 247);

        /// <summary>The brand accent - the cover rule and the running header's rule.</summary>
        public static Color BrandColor { get; } = new(245, 197, 66);

        /// <summary>Hyperlinks.</summary>
        public static Color LinkColor { get; } = new(26, 95, 180);

        /// <summary>
        /// The colour of the watermark text drawn by AddRunningMatter.
        /// </summary>
        public static Color WatermarkColor { get; } = new(224, 224, 224);

        /// <summary>
        /// Applied to both sides by SetupPage and assumed by PrintableWidth. The top and bottom
        /// margins below apply only to content pages.
        /// </summary>
        public static Unit SideMargin { get; } = Unit.FromCentimeter(1.5);

        public static Unit TopMargin { get; } = Unit.FromCentimeter(2.2);

        public static Unit BottomMargin { get; } = Unit.FromCentimeter(1.8);
    }
}
