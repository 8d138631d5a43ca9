using Drawing = PdfSharpCore.Drawing;
using Values = PelteRa.Models.Common.Attributes.Values;
using RichText = PelteRa.Models.Common.RichText;
using Datatypes = PelteRa.Models.Common.Attributes.Datatypes;
using DocItems = PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers;

/// <summary>
/// Why: decides Report versus Table and, for Table, the band scheme, entirely up front from the column configurations
/// and expected content -- never from rendered page counts.
/// Pure function over context plus the value formatting it shares with the renderers.
/// </summary>
internal static class LayoutPlanner
{
    /// <summary>Heuristic average glyph width, as a fraction of the font size, used to size selection columns from their choice names.</summary>
    private const double AVERAGE_CHAR_WIDTH = 0.62;
    /// <summary>
    /// Report is chosen when rich-text columns hold at least 70% of the total configured width, but
    /// only if there are at most two of them.
    /// </summary>
    private const double REPORT_RICH_SHARE = 0.7;
    /// <summary>
    /// Report is also chosen when a single rich-text column alone takes at least half of the total
    /// configured width.
    /// </summary>
    private const double REPORT_DOMINANT_SHARE = 0.5;

    /// <summary>
    /// Plans the whole layout before rendering: the effective layout, the orientation, the
    /// printable area and, for Table only, the bands.
    /// </summary>
    public static LayoutPlan Plan(PdfExportContext context)
    {
        PdfExportOptions options = context.Options.Normalized();
        double body = options.BodyFontSize;
        IReadOnlyList<IAttributesExportConfiguration> columns = context.Columns;
        double total = columns.Sum(c => SafeWidth(c.Width));
        List<IAttributesExportConfiguration> rich = columns
            .Where(c => c.Datatype == Datatypes.EAttributeDataType.RichText).ToList();
        double richTotal = rich.Sum(c => SafeWidth(c.Width));
        double richShare = total > 0 ? richTotal / total : 0;
        // Example: widths 300 (rich), 100 and 100 give 300/500 = 0.6 >= 0.5, so Report. With no
        // rich columns or a zero total, only the share test applies.
        bool reportByWidth = (total > 0 && rich.Count > 0 ? rich.Max(c => SafeWidth(c.Width)) / total : 0) >= REPORT_DOMINANT_SHARE
            || (richShare >= REPORT_RICH_SHARE && rich.Count <= 2);

        EPdfLayout effective = options.Layout switch
        {
            EPdfLayout.Table => EPdfLayout.Table,
            EPdfLayout.Report => EPdfLayout.Report,
            _ => reportByWidth ? EPdfLayout.Report : EPdfLayout.Table,
        };

        // Portrait width is measured first so that automatic orientation can switch to landscape
        // only when a table's configured total width overflows portrait.
        double pageWidthIfPortrait = PelteRaHouseStyle.PrintableWidth(options.PageSize, false);
        bool landscape = options.Orientation switch
        {
            EPdfOrientation.Portrait => false,
            EPdfOrientation.Landscape => true,
            _ => effective == EPdfLayout.Table && total > pageWidthIfPortrait,
        };
        double width = PelteRaHouseStyle.PrintableWidth(options.PageSize, landscape);
        double height = PelteRaHouseStyle.PrintableHeight(options.PageSize, landscape);

        // Report layouts and empty column sets carry no bands; the caller gets an empty band list.
        if (effective == EPdfLayout.Report || columns.Count == 0)
        {
            return new LayoutPlan(
                effective, landscape, width, height, body, [], richShare, columns.Count);
        }

        // Minima are keyed by reference, so two configurations that compare equal still keep
        // separate entries.
        Dictionary<IAttributesExportConfiguration, double> minima = new(ReferenceEqualityComparer.Instance);
        foreach (IAttributesExportConfiguration column in columns)
        {
            minima[column] = MinimumWidth(context, column, body);
        }

        List<PlannedBand> bands = FitOrBand(columns, minima, width, body, options.FillPageWidth);
        return new LayoutPlan(EPdfLayout.Table, landscape, width, height, body, bands, richShare, columns.Count);
    }

    /// <summary>
    /// Why: the estimate leads rendering and is deliberately pessimistic: a short estimate would clip row content.
    /// </summary>
    public static double EstimateRowHeight(
        DocItems.IStructuredDocumentItem item,
        IReadOnlyList<PlannedColumn> columns,
        double fontSize,
        double maxImageHeight)
    {
        // Lines are assumed to be 1.25 times the font size tall; the first one sets the floor, so
        // an empty row is still one line high.
        double lineHeight = fontSize * 1.25;
        double worst = lineHeight;
        foreach (PlannedColumn column in columns)
        {
            // Only the first value with a matching name counts; columns with no value add no
            // height.
            Values.IAttributeValue? value = item.AttributeValues.FirstOrDefault(av => av.Name == column.Config.Name);
            if (value is null)
            {
                continue;
            }

            // The 10 points taken away allow for cell padding, and the inner width is never less
            // than 20.
            double innerWidth = Math.Max(20, column.Width - 10);
            // The number of characters per line, assuming each glyph is half the font size wide.
            // Example: a 100-wide column at 10 pt gives 90/5 = 18 characters per line.
            double charsPerLine = Math.Max(4, innerWidth / (fontSize * 0.5));
            double need;
            if (value is Values.IRichTextAttributeValue rich)
            {
                (int chars, int paragraphs, double images) = Measure(rich.Value, column.Width, maxImageHeight);
                // Each paragraph adds one extra line for spacing, and image heights are added on
                // top of the text.
                need = (Math.Ceiling(chars / charsPerLine) + paragraphs) * lineHeight + images;
            }
            else
            {
                string text = PlainValue(value);
                // Empty text still counts as one character, so it takes one line.
                need = Math.Ceiling(Math.Max(1, text.Length) / charsPerLine) * lineHeight;
            }

            worst = Math.Max(worst, need);
        }

        // The 8 points added on top of the tallest cell allow for row padding.
        return worst + 8;
    }

    /// <summary>Why: one value formatter shared by planning and every renderer, so widths and glyphs cannot diverge.</summary>
    public static string PlainValue(Values.IAttributeValue value) => value switch
    {
        Values.IPlainTextAttributeValue p => p.Value ?? string.Empty,
        Values.IIntegerAttributeValue i => i.Value.ToString(),
        Values.IRealAttributeValue r => r.Value.ToString(System.Globalization.CultureInfo.CurrentCulture),
        Values.IBooleanAttributeValue b => b.Value ? ValueFormatter.TICK : ValueFormatter.CROSS,
        Values.ISelectionAttributeValue s => string.Join(", ", s.Value.SelectedChoices.Select(c => c.Name)),
        Values.IDateTimeAttributeValue d => Datatypes.DateTimeAttributeFormat.DisplayShort(d.Value),
        _ => string.Empty,
    };

    /// <summary>
    /// Base minimum widths are tuned for 9 pt text and scale linearly. Example: RichText at 12 pt
    /// gives 125 * 12/9 ≈ 166.7.
    /// </summary>
    public static double MinimumWidth(Datatypes.EAttributeDataType datatype, double fontSize)
    {
        double scale = fontSize / 9.0;
        int glyphs = datatype switch
        {
            Datatypes.EAttributeDataType.RichText => 125,
            Datatypes.EAttributeDataType.PlainText => 55,
            Datatypes.EAttributeDataType.Selection => 55,
            Datatypes.EAttributeDataType.Boolean => 30,
            Datatypes.EAttributeDataType.DateTime => 80,
            _ => 40,
        };
        return glyphs * scale;
    }

    /// <summary>Why: a selection column only needs room for its longest observed choice name, so it may shrink below its datatype minimum.</summary>
    public static double MinimumWidth(PdfExportContext context, IAttributesExportConfiguration column, double fontSize)
    {
        double baseline = MinimumWidth(column.Datatype, fontSize);
        if (column.Datatype != Datatypes.EAttributeDataType.Selection)
        {
            return baseline;
        }

        // Only the first exported item that carries this column is sampled, not every item.
        DocItems.IStructuredDocumentItem? item = context.ExportedItems
            .FirstOrDefault(i => i.AttributeValues.Any(av => av.Name == column.Name));
        if (item is null)
        {
            return baseline;
        }

        // Example: a longest choice of 8 characters at 9 pt gives 8 * 9 * 0.62 + 14 ≈ 58.6, which
        // is then clamped.
        double observed = ValueFormatter.ChoiceNames(item, column.Name)
            .Select(n => n.Length).DefaultIfEmpty(0).Max() * fontSize * AVERAGE_CHAR_WIDTH + 10 + 4;
        // The floor is 28 glyphs at 9 pt scale and the ceiling is the datatype baseline. If the
        // floor is above the baseline, Math.Clamp throws.
        return Math.Clamp(observed, 28 * fontSize / 9.0, baseline);
    }

    public static bool IsWrapping(Datatypes.EAttributeDataType datatype) => datatype is
        Datatypes.EAttributeDataType.PlainText or Datatypes.EAttributeDataType.RichText;

    /// <summary>
    /// Why: how many columns fit depends on their configuration and the page, so the bands cannot be written as a
    /// static table. The identifier also rides along on every band it does not itself own.
    /// </summary>
    private static List<PlannedBand> FitOrBand(
        IReadOnlyList<IAttributesExportConfiguration> columns,
        IReadOnlyDictionary<IAttributesExportConfiguration, double> minima,
        double printableWidth,
        double bodySize,
        bool fillPageWidth)
    {
        // When there is no PlainText column the first column acts as the identifier; the index is
        // -1 only when there are no columns.
        int identifierIndex = IdentifierIndex(columns);
        // The single-band path keeps every column in its original order, with no identifier
        // duplicated.
        double[]? whole = Fit(columns, minima, printableWidth);
        if (whole is not null)
        {
            if (fillPageWidth)
            {
                Fill(columns, whole, printableWidth);
            }

            return [Band(columns, whole, identifierIndex, 0, columns.Count - 1)];
        }

        List<PlannedBand> bands = [];
        int start = 0;
        while (start < columns.Count)
        {
            if (start == identifierIndex)
            {
                // The identifier already rides along on every band, so it never starts one of its own.
                start++;
                if (start >= columns.Count)
                {
                    break;
                }
            }

            // The band grows one column at a time until Fit fails; lastFit keeps the widths from
            // the last set that fit.
            int tentativeEnd = start;
            double[]? lastFit = null;
            List<int> members = Members(identifierIndex, start, tentativeEnd);
            double[]? probe = Fit(members.Select(i => columns[i]).ToList(), minima, printableWidth);
            while (probe is not null)
            {
                lastFit = probe;
                tentativeEnd++;
                // Stops when the next column would run past the end, or when it is only the
                // identifier sitting in last place.
                if (tentativeEnd >= columns.Count || tentativeEnd == identifierIndex && tentativeEnd + 1 >= columns.Count)
                {
                    break;
                }

                // The identifier is already a member, so it is skipped and never added twice.
                if (tentativeEnd == identifierIndex)
                {
                    tentativeEnd++;
                    if (tentativeEnd >= columns.Count)
                    {
                        break;
                    }
                }

                members = Members(identifierIndex, start, tentativeEnd);
                probe = Fit(members.Select(i => columns[i]).ToList(), minima, printableWidth);
            }

            // tentativeEnd has moved one step past the last column that fit; if the identifier was
            // skipped, end steps back off the identifier index so the members match lastFit.
            int end = lastFit is null ? start : tentativeEnd - 1;
            if (end == identifierIndex)
            {
                end--;
            }
            if (lastFit is null)
            {
                // A single column whose minimum already exceeds the band on its own: take it alone, scaled to fit.
                members = Members(identifierIndex, start, start);
                lastFit = Forced(members.Select(i => columns[i]).ToList(), minima, printableWidth);
                end = start;
            }
            else
            {
                members = Members(identifierIndex, start, end);
            }

            if (fillPageWidth)
            {
                Fill(members.Select(i => columns[i]).ToList(), lastFit, printableWidth);
            }

            List<PlannedColumn> planned = [];
            for (int k = 0; k < members.Count; k++)
            {
                int source = members[k];
                IAttributesExportConfiguration config = columns[source];
                // lastFit is indexed in member order, so the identifier, when it leads the band,
                // takes index 0.
                planned.Add(new PlannedColumn(config, lastFit[k], IsWrapping(config.Datatype), source == identifierIndex, source));
            }

            bands.Add(new PlannedBand(planned, start, end));
            // Bands cover consecutive column ranges with no overlap.
            start = end + 1;
        }

        return bands;
    }

    private static List<int> Members(int identifierIndex, int start, int end)
    {
        List<int> members = [];
        // The identifier leads a band only when it falls outside that band's own range; otherwise
        // it stays in place.
        if (identifierIndex >= 0 && (identifierIndex < start || identifierIndex > end))
        {
            members.Add(identifierIndex);
        }

        for (int i = start; i <= end; i++)
        {
            members.Add(i);
        }

        return members;
    }

    private static PlannedBand Band(
        IReadOnlyList<IAttributesExportConfiguration> columns,
        double[] widths,
        int identifierIndex,
        int first,
        int last)
    {
        List<PlannedColumn> planned = [];
        for (int i = 0; i < columns.Count; i++)
        {
            // widths has to line up one-to-one with columns.
            planned.Add(new PlannedColumn(columns[i], widths[i], IsWrapping(columns[i].Datatype), i == identifierIndex, i));
        }

        return new PlannedBand(planned, first, last);
    }

    /// <summary>
    /// Why: turns each column's configured width and minimum width into one concrete width per column that sums to at
    /// most the page, compressing wrapping columns first and the others after; null when the minima cannot fit.
    /// </summary>
    private static double[]? Fit(
        IReadOnlyList<IAttributesExportConfiguration> columns,
        IReadOnlyDictionary<IAttributesExportConfiguration, double> minimaByColumn,
        double printableWidth)
    {
        double[] widths = columns.Select(c => SafeWidth(c.Width)).ToArray();
        double[] minima = columns.Select(c => minimaByColumn[c]).ToArray();
        for (int i = 0; i < widths.Length; i++)
        {
            // A configured width is never allowed below its minimum before compression starts.
            widths[i] = Math.Max(widths[i], minima[i]);
        }

        double excess = widths.Sum() - printableWidth;
        if (excess <= 0)
        {
            return widths;
        }

        // Wrapping columns give up space first, and the others only if that is not enough. The
        // 0.01 tolerance absorbs floating-point rounding.
        excess = Compress(columns, widths, minima, excess, true);
        if (excess <= 0.01)
        {
            return widths;
        }

        excess = Compress(columns, widths, minima, excess, false);
        return excess <= 0.01 ? widths : null;
    }

    /// <summary>
    /// Shrinks the chosen group of columns in proportion to each one's slack above its minimum, so
    /// no column drops below its minimum. Returns the excess still left over. Changes widths in
    /// place.
    /// </summary>
    private static double Compress(
        IReadOnlyList<IAttributesExportConfiguration> columns,
        double[] widths,
        double[] minima,
        double excess,
        bool wrapping)
    {
        double slack = 0;
        for (int i = 0; i < widths.Length; i++)
        {
            if (IsWrapping(columns[i].Datatype) == wrapping)
            {
                slack += Math.Max(0, widths[i] - minima[i]);
            }
        }

        if (slack <= 0)
        {
            return excess;
        }

        double take = Math.Min(excess, slack);
        for (int i = 0; i < widths.Length; i++)
        {
            if (IsWrapping(columns[i].Datatype) == wrapping)
            {
                double available = Math.Max(0, widths[i] - minima[i]);
                // Example: an excess of 30 against slacks of 40 and 20 takes 20 and 10.
                widths[i] -= take * (available / slack);
            }
        }

        return excess - take;
    }

    /// <summary>
    /// Why: columns whose minima exceed the page still render, scaled down proportionally to fit, rather than being dropped.
    /// </summary>
    private static double[] Forced(
        IReadOnlyList<IAttributesExportConfiguration> columns,
        IReadOnlyDictionary<IAttributesExportConfiguration, double> minimaByColumn,
        double printableWidth)
    {
        double[] minima = columns.Select(c => minimaByColumn[c]).ToArray();
        double total = minima.Sum();
        // When the minima already fit, the factor is 1 and the minima are returned unchanged.
        double factor = total > printableWidth ? printableWidth / total : 1;
        return minima.Select(m => m * factor).ToArray();
    }

    /// <summary>
    /// Why: fitted widths do not in general sum to the page, so the remainder goes where it helps most -- the last
    /// rich-text column, else the last wrapping one, else the widest -- rather than leaving a hole on the right margin.
    /// </summary>
    private static void Fill(IReadOnlyList<IAttributesExportConfiguration> columns, double[] widths, double printableWidth)
    {
        double remainder = printableWidth - widths.Sum();
        // Gaps of half a point or less are ignored.
        if (remainder <= 0.5)
        {
            return;
        }

        int preferred = -1;
        for (int i = columns.Count - 1; i >= 0; i--)
        {
            if (columns[i].Datatype == Datatypes.EAttributeDataType.RichText)
            {
                preferred = i;
                break;
            }
        }

        if (preferred < 0)
        {
            for (int i = columns.Count - 1; i >= 0; i--)
            {
                if (IsWrapping(columns[i].Datatype))
                {
                    preferred = i;
                    break;
                }
            }
        }

        if (preferred < 0)
        {
            // If several columns share the maximum width, the first of them wins.
            preferred = Array.IndexOf(widths, widths.Max());
        }

        widths[preferred] += remainder;
    }

    private static int IdentifierIndex(IReadOnlyList<IAttributesExportConfiguration> columns)
    {
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].Datatype == Datatypes.EAttributeDataType.PlainText)
            {
                return i;
            }
        }

        return columns.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Why: the estimate walks the ast and counts characters, paragraphs and image heights instead of rendering it.
    /// </summary>
    private static (int chars, int paragraphs, double images) Measure(
        RichText.RichTextSection section, double columnWidth, double maxImageHeight)
    {
        int chars = 0;
        int paragraphs = 0;
        double images = 0;
        void Walk(RichText.IRichTextBlockContainer container)
        {
            foreach (RichText.IRichTextBlock block in container.Blocks)
            {
                switch (block)
                {
                    case RichText.RichTextParagraph paragraph:
                        paragraphs++;
                        foreach (RichText.IRichTextFlowContent content in paragraph.Contents)
                        {
                            Count(content);
                        }

                        break;
                    case RichText.RichTextList list:
                        foreach (RichText.RichTextListItem item in list.Items)
                        {
                            Walk(item);
                        }

                        break;
                    case RichText.RichTextTable table:
                        foreach (RichText.RichTextTableRow row in table.Rows)
                        {
                            // Each table row counts as one extra line, on top of whatever its
                            // cells contain.
                            paragraphs++;
                            foreach (RichText.RichTextTableCell cell in row.Cells)
                            {
                                Walk(cell);
                            }
                        }

                        break;
                    case RichText.RichTextSection nested:
                        Walk(nested);
                        break;
                }
            }
        }

        void Count(RichText.IRichTextFlowContent content)
        {
            switch (content)
            {
                case RichText.RichTextRun run:
                    chars += run.Text?.Length ?? 0;
                    break;
                case RichText.RichTextSpan span:
                    foreach (RichText.IRichTextFlowContent inner in span.Contents)
                    {
                        Count(inner);
                    }

                    break;
                case RichText.RichTextHyperlink link:
                    foreach (RichText.IRichTextFlowContent inner in link.Contents)
                    {
                        Count(inner);
                    }

                    break;
                case RichText.RichTextImage image:
                    images += Math.Min(maxImageHeight, EstimateImageHeight(image, columnWidth));
                    break;
            }
        }

        Walk(section);
        return (chars, paragraphs, images);
    }

    private static double EstimateImageHeight(RichText.RichTextImage image, double columnWidth)
    {
        try
        {
            using MemoryStream memory = new(image.Content);
            Drawing.XImage decoded = Drawing.XImage.FromStream(() => memory);
            // Rendered image width is assumed to be 0.75 of the image's point width, capped to the
            // column; the height keeps the aspect ratio.
            double width = Math.Min(decoded.PointWidth * 0.75, columnWidth);
            return decoded.PointWidth > 0 ? width * decoded.PointHeight / decoded.PointWidth : 0;
        }
        catch
        {
            // An image that cannot be decoded is assumed to be 60 points tall.
            return 60;
        }
    }

    /// <summary>
    /// A non-finite or non-positive configured width falls back to 80.
    /// </summary>
    private static double SafeWidth(double width) => double.IsFinite(width) && width > 0 ? width : 80;
}
