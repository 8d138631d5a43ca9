using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelteRa.Models.Common.RichText;
using Utilities.DotNet.WPF.Extensions;

namespace PelteRa.ViewModels.Converters
{
    /// <summary>
    /// Converts a <see cref="RichTextSection"/> object to a <see cref="FlowDocument"/> object.
    /// </summary>
    internal static class RichTextToFlowDocumentConverter
    {
        /// <summary>
        /// Converts the provided rich text section to a byte array representation of a XAML package.
        /// </summary>
        public static byte[] ConvertToXamlPackage(RichTextSection richTextSection)
        {
            return CreateFlowDocumentFrom(richTextSection).ToXamlPackage();
        }

        /// <summary>
        /// Converts the provided <see cref="RichTextSection"/> into a <see cref="FlowDocument"/>.
        /// </summary>
        /// <param name="richTextSection">Source RichTextSection</param>
        /// <returns>Resulting FlowDocument</returns>
        public static FlowDocument ConvertToFlowDocument(RichTextSection richTextSection)
        {
            return CreateFlowDocumentFrom(richTextSection);
        }

        /// <summary>
        /// Creates a new <see cref="FlowDocument" /> for the provided rich text section.
        /// </summary>
        private static FlowDocument CreateFlowDocumentFrom(RichTextSection richTextSection)
        {
            var flowDocument = RichTextConversionHelper.CreateBaseFlowDocument();

            foreach (var block in richTextSection.Blocks)
            {
                // Top-level blocks start with underline off; each nested element passes its
                // effective underline down to its children.
                flowDocument.Blocks.Add(CreateBlockFrom(block, inheritedUnderline: false));
            }

            return flowDocument;
        }

        /// <summary>
        /// Creates a new <see cref="Block" /> for the provided rich text block.
        /// </summary>
        private static Block CreateBlockFrom(IRichTextBlock richTextBlock, bool inheritedUnderline)
        {
            if (richTextBlock is RichTextParagraph paragraph)
            {
                return CreateParagraphFrom(paragraph, inheritedUnderline);
            }

            if (richTextBlock is RichTextSection section)
            {
                return CreateSectionFrom(section, inheritedUnderline);
            }

            if (richTextBlock is RichTextList list)
            {
                return CreateListFrom(list, inheritedUnderline);
            }

            if (richTextBlock is RichTextTable table)
            {
                return CreateTableFrom(table, inheritedUnderline);
            }

            // Any block type not handled above stops the whole conversion instead of being
            // skipped.
            throw new System.NotSupportedException($"Unsupported block type: {richTextBlock.GetType()}");
        }

        /// <summary>
        /// Creates a new <see cref="Paragraph" /> for the provided rich text paragraph.
        /// </summary>
        private static Paragraph CreateParagraphFrom(RichTextParagraph richTextParagraph, bool inheritedUnderline)
        {
            // Determine if indentation exceeds 20 and apply marginLeft accordingly.
            var marginLeft = 0.0;
            var indent = richTextParagraph.Indent;
            // Indents above 20 are split in two: the first 20 stay a first-line TextIndent and the
            // rest becomes a left margin for every line. For example, an indent of 35 gives
            // TextIndent 20 and a left margin of 15.
            if (indent > 20)
            {
                marginLeft = indent - 20;
                indent = 20;
            }

            // Create the paragraph
            var paragraph = new Paragraph();
            if (indent > 0)
            {
                paragraph.TextIndent = indent;
            }
            if (marginLeft > 0)
            {
                // The margin is only replaced when there is overflow indent; the 7 top and bottom
                // keep vertical spacing between paragraphs, since assigning Margin replaces the
                // whole Thickness.
                paragraph.Margin = new Thickness(marginLeft, 7, 0, 7);
            }

            // Apply any provided styling
            var effectiveUnderline = ProcessBlockStyle(richTextParagraph, paragraph, inheritedUnderline);

            // Create any contents
            foreach (var flowContent in richTextParagraph.Contents)
            {
                paragraph.Inlines.Add(CreateInlineFrom(flowContent, effectiveUnderline));
            }

            return paragraph;
        }

        /// <summary>
        /// Creates a new <see cref="Section" /> for the provided rich text section.
        /// </summary>
        private static Section CreateSectionFrom(RichTextSection richTextSection, bool inheritedUnderline)
        {
            // Create the section
            var section = new Section();

            // Apply any provided styling
            var effectiveUnderline = ProcessBlockStyle(richTextSection, section, inheritedUnderline);

            // Create any contents
            foreach (var block in richTextSection.Blocks)
            {
                section.Blocks.Add(CreateBlockFrom(block, effectiveUnderline));
            }

            return section;
        }

        /// <summary>
        /// Creates a new <see cref="List" /> for the provided rich text list.
        /// </summary>
        private static Block CreateListFrom(RichTextList richTextList, bool inheritedUnderline)
        {
            var list = new List();

            // Apply any provided styling
            var effectiveUnderline = ProcessBlockStyle(richTextList, list, inheritedUnderline);

            // Determine marker style for list type
            list.MarkerStyle = richTextList.ListType == ERichTextListType.Numbered
                ? TextMarkerStyle.Decimal
                : TextMarkerStyle.Box;

            // Create any contents
            foreach (var item in richTextList.Items)
            {
                list.ListItems.Add(CreateListItemFrom(item, effectiveUnderline));
            }

            return list;
        }

        /// <summary>
        /// Creates a new <see cref="ListItem" /> for the provided rich text list item.
        /// </summary>
        private static ListItem CreateListItemFrom(RichTextListItem richTextListItem, bool inheritedUnderline)
        {
            // Create the list item
            var listItem = new ListItem();

            // Apply any provided styling
            var effectiveUnderline = ProcessBlockStyle(richTextListItem, listItem, inheritedUnderline);

            // Create any contents
            foreach (var block in richTextListItem.Blocks)
            {
                listItem.Blocks.Add(CreateBlockFrom(block, effectiveUnderline));
            }

            return listItem;
        }

        /// <summary>
        /// Creates a new <see cref="Block" /> for the provided rich text table.
        /// </summary>
        private static Block CreateTableFrom(RichTextTable richTextTable, bool inheritedUnderline)
        {
            var table = new Table
            {
                CellSpacing = 0
            };

            // Apply any provided styling
            var effectiveUnderline = ProcessBlockStyle(richTextTable, table, inheritedUnderline);

            // Set up columns
            foreach (var richTextTableColumn in richTextTable.Columns)
            {
                table.Columns.Add(CreateTableColumnFrom(richTextTableColumn));
            }

            // Set up rows
            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);
            // For a table with no rows, lastRow is -1 and the row group stays empty.
            var lastRow = richTextTable.Rows.Count - 1;
            for (var i = 0; i < richTextTable.Rows.Count; i++)
            {
                rowGroup.Rows.Add(CreateTableRowFrom(richTextTable.Rows[i], effectiveUnderline, i, lastRow));
            }

            return table;
        }

        /// <summary>
        /// Creates a new <see cref="TableColumn" /> for the provided rich text table column.
        /// </summary>
        private static TableColumn CreateTableColumnFrom(RichTextTableColumn richTextTableColumn)
        {
            return new TableColumn
            {
                Width = new GridLength(richTextTableColumn.Width, GridUnitType.Pixel),
            };
        }

        /// <summary>
        /// Creates a new <see cref="TableRow" /> for the provided rich text table row.
        /// </summary>
        private static TableRow CreateTableRowFrom(
            RichTextTableRow richTextTableRow,
            bool inheritedUnderline,
            int currentRow,
            int lastRow)
        {
            var tableRow = new TableRow();
            // For an empty row, lastCell is -1 and the loop never runs, so an empty TableRow is
            // added.
            var lastCell = richTextTableRow.Cells.Count - 1;
            for (var i = 0; i < richTextTableRow.Cells.Count; i++)
            {
                var richTextTableCell = richTextTableRow.Cells[i];
                // A cell is treated as touching the bottom edge when its row span reaches past the
                // last row index. For example, a cell in row 2 with RowSpan 2 in a 4-row table
                // (lastRow 3) gives 2 + 2 = 4 > 3, so it draws a bottom border.
                var isLastRow = (currentRow + richTextTableCell.RowSpan) > lastRow;
                tableRow.Cells.Add(CreateTableCellFrom(richTextTableCell, inheritedUnderline, isLastRow, i == lastCell));
            }

            return tableRow;
        }

        /// <summary>
        /// Creates a new <see cref="TableCell" /> for the provided rich text table cell.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Value of <see cref="RichTextTableCell.ColumnSpan" /> is out of range (significantly), or
        /// value of <see cref="RichTextTableCell.RowSpan" /> is out of range (significantly)
        /// </exception>
        private static TableCell CreateTableCellFrom(
            RichTextTableCell richTextTableCell,
            bool inheritedUnderline,
            bool isLastRow,
            bool isLastColumn)
        {
            var columnSpan = richTextTableCell.ColumnSpan;
            var rowSpan = richTextTableCell.RowSpan;

            // Spans below 1 are rejected because WPF needs a span of at least 1. The upper check
            // caps the value before it is cast to int below.
            if (columnSpan < 1 || columnSpan > int.MaxValue)
            {
                throw new System.InvalidOperationException($"Column span value '{columnSpan}' is out of bounds");
            }

            if (rowSpan < 1 || rowSpan > int.MaxValue)
            {
                throw new System.InvalidOperationException($"Row span value '{rowSpan}' is out of bounds");
            }

            // Create the table cell:
            // Border thickness is set to make them look natural (cells don't overlap with each other's borders)
            // Horizontal padding is added
            // Spans are assigned
            var tableCell = new TableCell
            {
                BorderThickness = new Thickness(1, 1, isLastColumn ? 1 : 0, isLastRow ? 1 : 0),
                BorderBrush = Brushes.Black,
                Padding = new Thickness(8, 0, 8, 0),
                ColumnSpan = (int)columnSpan,
                RowSpan = (int)rowSpan
            };

            // Apply any provided styling
            var effectiveUnderline = ProcessBlockStyle(richTextTableCell, tableCell, inheritedUnderline);

            // Create any contents
            foreach (var block in richTextTableCell.Blocks)
            {
                tableCell.Blocks.Add(CreateBlockFrom(block, effectiveUnderline));
            }

            return tableCell;
        }

        /// <summary>
        /// Creates a new <see cref="Inline" /> for the provided rich text inline element.
        /// </summary>
        private static Inline CreateInlineFrom(
            IRichTextFlowContent richTextFlowContent,
            bool inheritedUnderline)
        {
            if (richTextFlowContent is RichTextRun run)
            {
                return CreateRunFrom(run, inheritedUnderline);
            }
            if (richTextFlowContent is RichTextHyperlink richTextHyperlink)
            {
                return CreateHyperlinkFrom(richTextHyperlink, inheritedUnderline);
            }
            if (richTextFlowContent is RichTextSpan richTextSpan)
            {
                return CreateSpanFrom(richTextSpan, inheritedUnderline);
            }
            if (richTextFlowContent is RichTextImage image)
            {
                return CreateImageFrom(image);
            }
            if (richTextFlowContent is RichTextLineBreak)
            {
                return new LineBreak();
            }

            throw new System.NotSupportedException($"Unsupported flow content type: {richTextFlowContent.GetType()}");
        }

        /// <summary>
        /// Creates a new <see cref="Run" /> for the provided rich text run.
        /// </summary>
        private static Run CreateRunFrom(RichTextRun richTextRun, bool inheritedUnderline)
        {
            // Create the run, with its styles and content
            var run = new Run(richTextRun.Text);
            var effectiveUnderline = ProcessInlineStyle(richTextRun, run, inheritedUnderline);
            // Underline is applied only on runs, because Span and Hyperlink receive only the flag,
            // which then flows down to their inner runs. Clearing underline on a child therefore
            // stops at that child's runs.
            if (effectiveUnderline)
            {
                run.SetValue(Inline.TextDecorationsProperty, TextDecorations.Underline);
            }

            return run;
        }

        /// <summary>
        /// Creates a new <see cref="Hyperlink" /> for the provided rich text hyperlink.
        /// </summary>
        private static Hyperlink CreateHyperlinkFrom(RichTextHyperlink richTextHyperlink, bool inheritedUnderline)
        {
            // Create the hyperlink
            var hyperlink = new Hyperlink();

            // Assign the URI
            hyperlink.Tag = richTextHyperlink.Target;
            if (System.Uri.TryCreate(richTextHyperlink.Target, System.UriKind.Absolute, out var uri))
            {
                hyperlink.NavigateUri = uri;
            }

            // Apply any provided styling
            var effectiveUnderline = ProcessInlineStyle(richTextHyperlink, hyperlink, inheritedUnderline);

            // Create any contents
            foreach (var flowContent in richTextHyperlink.Contents)
            {
                hyperlink.Inlines.Add(CreateInlineFrom(flowContent, effectiveUnderline));
            }

            return hyperlink;
        }

        /// <summary>
        /// Creates a new <see cref="Span" /> for the provided rich text span.
        /// </summary>
        private static Span CreateSpanFrom(RichTextSpan richTextSpan, bool inheritedUnderline)
        {
            // Create the span
            var span = new Span();

            // Apply any provided styling
            var effectiveUnderline = ProcessInlineStyle(richTextSpan, span, inheritedUnderline);

            // Create any contents
            foreach (var flowContent in richTextSpan.Contents)
            {
                span.Inlines.Add(CreateInlineFrom(flowContent, effectiveUnderline));
            }

            return span;
        }

        /// <summary>
        /// Creates a new <see cref="Inline" /> for the provided rich text image.
        /// </summary>
        private static Inline CreateImageFrom(RichTextImage richTextImage)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // The stream is not disposed because BitmapImage reads from it during EndInit with its
            // default cache option. Image content that cannot be decoded throws here.
            bitmap.StreamSource = new MemoryStream(richTextImage.Content);
            bitmap.EndInit();

            // Explicit size and stretch-to-fill apply only when both height and width are given;
            // otherwise the image shows at its natural size.
            var hasDimensions = !double.IsNaN(richTextImage.Height) && !double.IsNaN(richTextImage.Width);
            var image = new Image
            {
                Source = bitmap,
                Stretch = hasDimensions ? Stretch.Fill : Stretch.None,
                Height = hasDimensions ? richTextImage.Height : double.NaN,
                Width = hasDimensions ? richTextImage.Width : double.NaN
            };

            return new InlineUIContainer(image);
        }

        /// <summary>
        /// Processes any <see cref="IRichTextBlockStyleDef" /> properties of the provided rich text block style definition
        /// and assigns them to the provided <see cref="DependencyObject"/> object.
        /// </summary>
        /// <returns>
        /// The effective underline state: the provided <see cref="IRichTextFlowContentStyleDef.Underline"/> value,
        /// or the provided <paramref name="inheritedUnderline" /> value, if no Underline value was provided.
        /// </returns>
        private static bool ProcessBlockStyle(IRichTextBlockStyleDef richTextStyleDef, DependencyObject depObj, bool inheritedUnderline)
        {
            ProcessTextElementStyle(richTextStyleDef, depObj);

            if (richTextStyleDef.Alignment.HasValue)
            {
                depObj.SetValue(Block.TextAlignmentProperty, richTextStyleDef.Alignment.Value switch
                {
                    ERichTextAlignment.Right => TextAlignment.Right,
                    ERichTextAlignment.Center => TextAlignment.Center,
                    ERichTextAlignment.Justify => TextAlignment.Justify,
                    _ => TextAlignment.Left
                });
            }

            // Alignment is only set when given, so an element without one keeps whatever alignment
            // it inherits from its parent.
            return richTextStyleDef.Underline ?? inheritedUnderline;
        }

        /// <summary>
        /// Processes any <see cref="IRichTextFlowContentStyleDef" /> properties of the provided rich text style definition
        /// and assigns them to the provided <see cref="DependencyObject"/> object.
        /// </summary>
        /// <returns>
        /// The effective underline state: the provided <see cref="IRichTextFlowContentStyleDef.Underline"/> value,
        /// or the provided <paramref name="inheritedUnderline" /> value, if no Underline value was provided.
        /// </returns>
        private static bool ProcessInlineStyle(IRichTextFlowContentStyleDef richTextStyleDef, DependencyObject depObj, bool inheritedUnderline)
        {
            ProcessTextElementStyle(richTextStyleDef, depObj);

            return richTextStyleDef.Underline ?? inheritedUnderline;
        }

        /// <summary>
        /// Processes any <see cref="IRichTextFlowContentStyleDef" /> properties (excluding Underline) of the provided
        /// rich text style definition and assigns them to the provided <see cref="DependencyObject"/> object.
        /// </summary>
        private static void ProcessTextElementStyle(IRichTextFlowContentStyleDef richTextStyleDef, DependencyObject depObj)
        {
            if (richTextStyleDef.Bold.HasValue)
            {
                // Every style property is optional; an explicit false writes Normal, which
                // overrides a bold or italic value inherited from a parent.
                depObj.SetValue(TextElement.FontWeightProperty, richTextStyleDef.Bold.Value
                    ? FontWeights.Bold : FontWeights.Normal);
            }

            if (richTextStyleDef.Italic.HasValue)
            {
                depObj.SetValue(TextElement.FontStyleProperty, richTextStyleDef.Italic.Value
                    ? FontStyles.Italic : FontStyles.Normal);
            }

            if (richTextStyleDef.FontSizeFactor.HasValue)
            {
                depObj.SetValue(TextElement.FontSizeProperty, GetFontSize(richTextStyleDef.FontSizeFactor.Value));
            }

            if (richTextStyleDef.FlowDirection.HasValue)
            {
                depObj.SetValue(FrameworkElement.FlowDirectionProperty, richTextStyleDef.FlowDirection.Value switch
                {
                    ERichTextFlowDirection.RightToLeft => System.Windows.FlowDirection.RightToLeft,
                    _ => System.Windows.FlowDirection.LeftToRight
                });
            }
        }

        /// <summary>
        /// Converts the provided <paramref name="fontSizeFactor" /> into an absolute font size.
        /// </summary>
        private static double GetFontSize(double fontSizeFactor)
        {
            // A factor of 1.5 gives 18; the factor is not checked, so zero or a negative factor
            // reaches WPF as written.
            return RichTextConversionHelper.DEFAULT_FONT_SIZE * fontSizeFactor;
        }
    }
}
