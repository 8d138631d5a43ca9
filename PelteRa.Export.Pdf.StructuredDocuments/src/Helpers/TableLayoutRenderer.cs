/*
 * Lays out the exported items as one or more MigraDoc tables, one per band taken from the layout
 * plan. Render walks the bands in order, adding a caption when there are several, and RenderBand
 * then walks every exported item once per band. A table is opened only when a row needs it and is
 * closed before any content that flows outside a table, so one band can produce several tables,
 * each with its own header row. Body cells are filled by RenderCells, which hands rich text to
 * RichTextRenderer and formats other values through ValueFormatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers
{
    #region Types

    // Renders the exported items as MigraDoc tables, one table per planned column
    // band. Heading items become shaded rows spanning the band; rows too tall for a
    // table flow as blocks in the first band. Rich-text cells are rendered through the
    // shared RichTextRenderer.
    internal sealed class TableLayoutRenderer
    {
        /// <summary>
        /// Rows estimated taller than 35% of the printable height count as tall; with a 700pt
        /// printable height the threshold is 245pt.
        /// </summary>
        private const double TALL_ROW_SHARE = 0.35;
        /// <summary>
        /// Caps estimated image height at 60% of the printable height, so 420pt on a 700pt page.
        /// </summary>
        private const double MAX_IMAGE_SHARE = 0.6;
        private const double LEVEL_INDENT = 12;
        private const double CELL_PADDING = 5;

        private readonly PdfExportContext m_context;
        private readonly LayoutPlan m_plan;
        private readonly HeadingRegistry m_headings;
        private readonly RichTextRenderer m_richText;
        private readonly ItemRenderer m_items;

        public TableLayoutRenderer(PdfExportContext context, LayoutPlan plan, HeadingRegistry headings,
            RichTextRenderer richText, ItemRenderer items)
        {
            m_context = context;
            m_plan = plan;
            m_headings = headings;
            m_richText = richText;
            m_items = items;
        }

        public void Render(Section section)
        {
            IReadOnlyList<PlannedBand> bands = m_plan.Bands;
            for (int i = 0; i < bands.Count; i++)
            {
                PlannedBand band = bands[i];
                if (bands.Count > 1)
                {
                    // Source indices are zero-based, so a band covering indices 3 to 5 of 12
                    // columns reads "Columns 4–6 of 12"; the suffix is added when the band holds
                    // an identifier column whose source index lies before the band's first index.
                    string label = $"Columns {band.FirstSourceIndex + 1}–{band.LastSourceIndex + 1} of {m_plan.TotalColumns}"
                        + (band.Columns.Any(c => c.IsIdentifier && c.SourceIndex < band.FirstSourceIndex)
                            ? " (identifier column repeated)" : string.Empty);
                    Paragraph caption = section.AddParagraph(label);
                    caption.Style = PelteRaHouseStyle.STYLE_CAPTION;
                    // The first caption sits at the top; later captions get 14pt to separate them
                    // from the previous band's table.
                    caption.Format.SpaceBefore = Unit.FromPoint(i == 0 ? 0 : 14);
                    // Keeps the caption on the same page as the start of the band's table.
                    caption.Format.KeepWithNext = true;
                }

                RenderBand(section, band, i == 0);
            }
        }

        private void RenderBand(Section section, PlannedBand band, bool isFirstBand)
        {
            // Computed once per band and indexed by the column's position in the band, shared by
            // the header and body cells.
            ParagraphAlignment[] alignments = band.Columns.Select(ColumnAlignment).ToArray();
            double tallRowThreshold = m_plan.PrintableHeight * TALL_ROW_SHARE;
            double maxImageHeight = m_plan.PrintableHeight * MAX_IMAGE_SHARE;
            // The band's width is the sum of its column widths, so flowing content is as wide as
            // the table beside it.
            double width = BandWidth(band);

            ContentTarget flow = new ContentTarget(section, width);
            Table table = null;

            // Creates the table on first use, so a run of rows after a flowing block starts a new
            // table with a fresh header row.
            Table Open()
            {
                if (table == null)
                {
                    table = NewTable(section, band, alignments);
                }
                return table;
            }

            // Clears a trailing KeepWith and drops the table reference, so the next Open adds a
            // new table after whatever flowed in between.
            void Close()
            {
                if (table == null)
                {
                    return;
                }

                ClearTrailingKeepWith(table);
                table = null;
            }

            // Counts only body rows and lives for one band; it is not reset when a table closes,
            // so the stripe pattern continues across split tables.
            int zebraIndex = 0;
            foreach (IStructuredDocumentItem item in m_context.ExportedItems)
            {
                HeadingInfo heading = m_headings.Find(item);
                // The estimate uses only this band's columns, so a heading can fit as a row in one
                // band and flow in another.
                double rowHeight = LayoutPlanner.EstimateRowHeight(item, band.Columns, m_plan.BodyFontSize, maxImageHeight);
                bool tall = rowHeight > tallRowThreshold;

                if (heading != null)
                {
                    if (!tall)
                    {
                        Row row = Open().AddRow();
                        row.VerticalAlignment = VerticalAlignment.Top;
                        Cell cell = row[0];
                        // Merging right by the column count minus one spans the whole band, e.g. 3
                        // for a four-column band.
                        cell.MergeRight = band.Columns.Count - 1;
                        row.Shading.Color = PelteRaHouseStyle.HeadingFillColor;
                        // Keeps the heading row on the page with the row after it.
                        row.KeepWith = 1;
                        // The content width drops both cell paddings, 10pt in total.
                        m_items.RenderHeading(new ContentTarget(cell, width - 2 * CELL_PADDING), heading, null);
                    }
                    else
                    {
                        // A tall heading flows down (shaded) instead of sitting in a
                        // table row.
                        Close();
                        // This branch has no first-band check, so a tall heading flows once in
                        // every band.
                        m_items.RenderHeading(flow, heading, ShadeFlowedHeading);
                    }
                }
                else if (FlowsAsBlock(item, maxImageHeight, tallRowThreshold))
                {
                    Close();
                    // Only the first band carries a tall row's content as a flowing block.
                    if (isFirstBand)
                    {
                        // Uses all of the export's columns, not just this band's, since the block
                        // stands in for the row in every band.
                        m_items.RenderBlock(flow, item, m_context.Columns, closingRule: true);
                    }
                }
                else
                {
                    Row row = Open().AddRow();
                    // Body rows align to the top edge like heading rows.
                    row.VerticalAlignment = VerticalAlignment.Top;
                    // Shades the second, fourth and later odd-indexed body rows.
                    if (m_context.Options.ZebraRows && zebraIndex % 2 == 1)
                    {
                        row.Shading.Color = PelteRaHouseStyle.ZebraFillColor;
                    }
                    zebraIndex++;

                    RenderCells(row, band, alignments, item);
                }
            }

            // Closes the table still open after the last item.
            Close();
        }

        private Table NewTable(Section section, PlannedBand band, ParagraphAlignment[] alignments)
        {
            // The table is appended to the section at the current position, so tables and flowed
            // content keep item order.
            Table table = section.AddTable();
            PelteRaHouseStyle.StyleTable(table);
            table.Format.Font.Size = Unit.FromPoint(m_plan.BodyFontSize);

            foreach (PlannedColumn column in band.Columns)
            {
                table.AddColumn(Unit.FromPoint(column.Width));
            }

            // Every new table gets its own header row, so a table split by a flowing block repeats
            // its header.
            Row header = table.AddRow();
            PelteRaHouseStyle.StyleHeaderRow(header);
            for (int i = 0; i < band.Columns.Count; i++)
            {
                // Header text is the configured column name, the same name used to match attribute
                // values to cells.
                Paragraph paragraph = header[i].AddParagraph(band.Columns[i].Config.Name);
                paragraph.Style = PelteRaHouseStyle.STYLE_TABLE_HEADER;
                paragraph.Format.Alignment = alignments[i];
            }

            return table;
        }

        private void RenderCells(Row row, PlannedBand band, ParagraphAlignment[] alignments,
            IStructuredDocumentItem item)
        {
            // Only the first wrapping column in the band is indented by item level; the flag drops
            // after it even when that cell has no value.
            bool labelColumn = true;
            for (int col = 0; col < band.Columns.Count; col++)
            {
                PlannedColumn column = band.Columns[col];
                Cell cell = row[col];
                // The value is matched by name; when no value matches, the cell stays empty.
                IAttributeValue value = item.AttributeValues.FirstOrDefault(
                    av => av.Name == column.Config.Name);
                // Level 1 gets no indent; level 3 gets 12 × 2 = 24pt.
                double indent = labelColumn && column.IsWrapping
                    ? LEVEL_INDENT * Math.Max(0, item.Level - 1)
                    : 0;
                if (column.IsWrapping)
                {
                    labelColumn = false;
                }

                if (value == null)
                {
                    continue;
                }

                if (value is IRichTextAttributeValue richText)
                {
                    // A 200pt column at level 3 leaves 200 − 10 − 24 = 166pt for the text.
                    m_richText.Render(new ContentTarget(cell, column.Width - 2 * CELL_PADDING - indent),
                        richText.Value, indent: indent, compact: true);
                    // Trace links go in the band's first rich-text column only.
                    if (m_context.Options.IncludeTraceLinks && col == FirstRichIndex(band))
                    {
                        AppendTraceLinks(cell, item);
                    }
                }
                else
                {
                    string text = ValueFormatter.Text(value, item);
                    Paragraph paragraph = cell.AddParagraph(text);
                    paragraph.Style = PelteRaHouseStyle.STYLE_TABLE_BODY;
                    paragraph.Format.SpaceAfter = Unit.Zero;
                    paragraph.Format.LeftIndent = Unit.FromPoint(indent);
                    paragraph.Format.Alignment = alignments[col];
                    // Tick and cross glyphs get the symbol font so they render.
                    if (ValueFormatter.IsSymbolText(text))
                    {
                        paragraph.Format.Font.Name = ValueFormatter.SYMBOL_FONT;
                    }

                    // With no rich-text column in the band, the links go under the identifier
                    // column instead.
                    if (m_context.Options.IncludeTraceLinks && FirstRichIndex(band) < 0 && column.IsIdentifier)
                    {
                        AppendTraceLinks(cell, item);
                    }
                }
            }
        }

        private void AppendTraceLinks(Cell cell, IStructuredDocumentItem item)
        {
            string links = m_items.TraceLinksText(item);
            // An item without trace links adds no paragraph.
            if (links.Length == 0)
            {
                return;
            }

            Paragraph paragraph = cell.AddParagraph(links);
            paragraph.Style = PelteRaHouseStyle.STYLE_MUTED;
            paragraph.Format.SpaceBefore = Unit.FromPoint(2);
            paragraph.Format.SpaceAfter = Unit.Zero;
        }

        #endregion

        #region Helpers

        // Shading for a heading that flows outside a table because it is too tall
        // for a row.
        private static void ShadeFlowedHeading(Paragraph paragraph)
        {
            paragraph.Format.Shading.Color = PelteRaHouseStyle.HeadingFillColor;
            paragraph.Format.Borders.Visible = false;
            // The border distances give the shaded area the same 5pt side inset as a table cell.
            paragraph.Format.Borders.DistanceFromLeft = Unit.FromPoint(CELL_PADDING);
            paragraph.Format.Borders.DistanceFromRight = Unit.FromPoint(CELL_PADDING);
            paragraph.Format.Borders.DistanceFromTop = Unit.FromPoint(3);
            paragraph.Format.Borders.DistanceFromBottom = Unit.FromPoint(3);
            paragraph.Format.SpaceBefore = Unit.FromPoint(10);
            paragraph.Format.SpaceAfter = Unit.FromPoint(6);
        }

        // The last row of a table has no following row to keep with, so a heading
        // row that ends the table has its KeepWith cleared.
        private static void ClearTrailingKeepWith(Table table)
        {
            if (table.Rows.Count == 0)
            {
                return;
            }
            Row last = table.Rows[table.Rows.Count - 1];
            if (last.KeepWith > 0)
            {
                last.KeepWith = 0;
            }
        }

        private ParagraphAlignment ColumnAlignment(PlannedColumn column)
        {
            string name = column.Config.Name;
            // Datatypes other than Selection align by datatype alone.
            if (column.Config.Datatype != EAttributeDataType.Selection)
            {
                return ValueFormatter.Alignment(column.Config.Datatype);
            }

            // Selection alignment comes from the first exported item that has this attribute; when
            // there is none, null is passed and the column aligns left.
            IStructuredDocumentItem sample = m_context.ExportedItems.FirstOrDefault(
                i => i.AttributeValues.Any(av => av.Name == name));
            return ValueFormatter.Alignment(
                EAttributeDataType.Selection,
                sample != null ? ValueFormatter.ChoiceNames(sample, name) : null);
        }

        /// <summary>
        /// Returns −1 when the band has no rich-text column.
        /// </summary>
        private static int FirstRichIndex(PlannedBand band)
        {
            for (int i = 0; i < band.Columns.Count; i++)
            {
                if (band.Columns[i].Config.Datatype == EAttributeDataType.RichText)
                {
                    return i;
                }
            }
            return -1;
        }

        private static double BandWidth(PlannedBand band) => band.Columns.Sum(c => c.Width);

        // True when the item is too tall for a row of any band of several columns; the first band
        // then carries it as a flowing block with every column, and later bands skip it.
        private bool FlowsAsBlock(IStructuredDocumentItem item, double maxImageHeight, double threshold)
        {
            // Single-column bands are excluded, so an item tall only in a one-column band stays a
            // row.
            return m_plan.Bands.Any(b => b.Columns.Count > 1
                && LayoutPlanner.EstimateRowHeight(item, b.Columns, m_plan.BodyFontSize, maxImageHeight) > threshold);
        }

        #endregion
    }
}
