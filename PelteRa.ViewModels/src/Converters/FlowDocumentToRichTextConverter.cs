/*
 * Turns a WPF FlowDocument, given directly or loaded from a XAML package byte array, into the
 * application's rich-text model rooted at a RichTextSection. It walks the document tree
 * recursively: the block dispatcher sends paragraphs, sections, lists, UI containers and tables to
 * their builders, which call back into it for nested blocks. Paragraphs, spans and hyperlinks send
 * their inlines to the inline dispatcher in the same way. Elements of unsupported kinds come back
 * as null and callers drop them. Styling is read only from locally set property values, and one
 * filter mode, passed down through every call, can drop font sizes or all formatting.
 */
namespace PelteRa.ViewModels.Converters
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using PelteRa.Models.Common.RichText;
    using Utilities.DotNet.WPF.Extensions;

    internal static class FlowDocumentToRichTextConverter
    {
        /// <summary>
        /// Controls how much styling is copied; structure, text and images are converted the same
        /// way in every mode.
        /// </summary>
        public enum EFilterMode
        {
            None,
            /// <summary>
            /// Keeps every style read except local FontSize values, so output font size factors
            /// stay as the model objects construct them.
            /// </summary>
            RemoveFontSize,
            /// <summary>
            /// Skips all style reading, including paragraph alignment, so every output keeps the
            /// style values it was constructed with.
            /// </summary>
            RemoveFormat,
        }

        /// <summary>
        /// Width given to table columns whose GridLength is not absolute, such as Auto or star
        /// sizing, since those carry no pixel value.
        /// </summary>
        private const int WIDTH_FALLBACK = 100;

        /// <summary>
        /// An empty package returns an empty section without creating a document. Otherwise the
        /// package is loaded into a base document from RichTextConversionHelper, and conversion
        /// goes on as for a supplied document.
        /// </summary>
        public static RichTextSection Convert(
            byte[] xamlPackage,
            EFilterMode filterMode = EFilterMode.None)
        {
            // A zero-length array returns here, so LoadFromXamlPackage is never called with no
            // data.
            if (xamlPackage.Length == 0)
            {
                return new RichTextSection();
            }

            var flowDoc = RichTextConversionHelper.CreateBaseFlowDocument();
            flowDoc.LoadFromXamlPackage(xamlPackage);

            return CreateRichTextFrom(
                flowDoc,
                filterMode);
        }

        /// <summary>
        /// Unlike the byte-array overload, the caller must choose the filter mode here.
        /// </summary>
        public static RichTextSection Convert(
            FlowDocument flowDocument,
            EFilterMode filterMode)
        {
            return CreateRichTextFrom(
                flowDocument,
                filterMode);
        }

        /// <summary>
        /// The document's own properties are not read; only its top-level blocks are converted, in
        /// order, and any that yield null are skipped.
        /// </summary>
        private static RichTextSection CreateRichTextFrom(
            FlowDocument flowDoc,
            EFilterMode filterMode)
        {
            var result = new RichTextSection();

            foreach (Block flowDocBlock in flowDoc.Blocks)
            {
                var block = CreateBlockFrom(
                    flowDocBlock,
                    filterMode);
                if (block != null)
                {
                    result.Blocks.Add(block);
                }
            }

            return result;
        }

        /// <summary>
        /// Dispatches on the runtime type of the block. None of the five tested classes derives
        /// from another, so the order of the checks does not change the result. Any other Block
        /// type returns null, and so does a BlockUIContainer whose child is not an Image.
        /// </summary>
        private static IRichTextBlock? CreateBlockFrom(
            Block block,
            EFilterMode filterMode)
        {
            if (block is Paragraph flowDocParagraph)
            {
                return CreateParagraphFrom(
                    flowDocParagraph,
                    filterMode);
            }

            if (block is System.Windows.Documents.Section flowDocSection)
            {
                return CreateSectionFrom(
                    flowDocSection,
                    filterMode);
            }

            if (block is System.Windows.Documents.List flowDocList)
            {
                return CreateListFrom(
                    flowDocList,
                    filterMode);
            }

            if (block is BlockUIContainer flowDocContainer)
            {
                return CreateImageBlockFrom(
                    flowDocContainer,
                    filterMode);
            }

            if (block is Table flowDocTable)
            {
                return CreateTableFrom(
                    flowDocTable,
                    filterMode);
            }

            return null;
        }

        private static RichTextParagraph CreateParagraphFrom(
            Paragraph flowDocParagraph,
            EFilterMode filterMode)
        {
            // Indent adds the first-line indent to the left margin, so TextIndent 10 with
            // Margin.Left 20 gives 30. Non-finite parts count as 0 through Length.
            var output = new RichTextParagraph
            {
                Indent = Length(flowDocParagraph.TextIndent) + Length(flowDocParagraph.Margin.Left)
            };
            ProcessBlockStyle(
                flowDocParagraph,
                output,
                filterMode);

            foreach (Inline flowDocInline in flowDocParagraph.Inlines)
            {
                var flowContent = CreateFlowContentFrom(
                    flowDocInline,
                    filterMode);
                if (flowContent != null)
                {
                    output.Contents.Add(flowContent);
                }
            }

            return output;
        }

        /// <summary>
        /// Maps NaN and either infinity to 0 so they cannot spread through a sum; for example
        /// Length(NaN) + Length(20) is 20, not NaN.
        /// </summary>
        private static double Length(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
        }

        private static RichTextSection CreateSectionFrom(
            System.Windows.Documents.Section flowDocSection,
            EFilterMode filterMode)
        {
            var output = new RichTextSection();
            ProcessBlockStyle(
                flowDocSection,
                output,
                filterMode);

            foreach (Block flowDocBlock in flowDocSection.Blocks)
            {
                var block = CreateBlockFrom(
                    flowDocBlock,
                    filterMode);
                if (block != null)
                {
                    output.Blocks.Add(block);
                }
            }

            return output;
        }

        private static RichTextList CreateListFrom(
            System.Windows.Documents.List flowDocList,
            EFilterMode filterMode)
        {
            // Disc, Circle, Square and Box markers become bullets. Every other marker style,
            // including None and all numbering styles, becomes a numbered list.
            var output = new RichTextList
            {
                Indent = Length(flowDocList.Margin.Left),
                ListType = flowDocList.MarkerStyle switch
                {
                    TextMarkerStyle.Disc
                    or TextMarkerStyle.Circle
                    or TextMarkerStyle.Square
                    or TextMarkerStyle.Box => ERichTextListType.Bullet,
                    _                      => ERichTextListType.Numbered,
                }
            };

            ProcessBlockStyle(
                flowDocList,
                output,
                filterMode);

            // Every list item is added even when none of its blocks convert, because
            // CreateListItemFrom never returns null.
            foreach (var flowDocListItem in flowDocList.ListItems)
            {
                output.Items.Add(CreateListItemFrom(
                    flowDocListItem,
                    filterMode));
            }

            return output;
        }

        private static RichTextListItem CreateListItemFrom(
            ListItem flowDocListItem,
            EFilterMode filterMode)
        {
            var output = new RichTextListItem();
            ProcessBlockStyle(
                flowDocListItem,
                output,
                filterMode);

            foreach (Block flowDocBlock in flowDocListItem.Blocks)
            {
                var block = CreateBlockFrom(
                    flowDocBlock,
                    filterMode);
                if (block != null)
                {
                    output.Blocks.Add(block);
                }
            }

            return output;
        }

        private static RichTextTable CreateTableFrom(
            Table flowDocTable,
            EFilterMode filterMode)
        {
            var output = new RichTextTable();
            ProcessBlockStyle(
                flowDocTable,
                output,
                filterMode);

            // Columns are copied in document order, one output column per TableColumn.
            foreach (var flowDocTableCol in flowDocTable.Columns)
            {
                output.Columns.Add(CreateTableColumnFrom(flowDocTableCol));
            }

            // Rows from all row groups are flattened into one list in document order, so the
            // grouping into separate row groups is not kept.
            foreach (var flowDocTableRG in flowDocTable.RowGroups)
            {
                foreach (var flowDocTableRow in flowDocTableRG.Rows)
                {
                    output.Rows.Add(CreateTableRowFrom(
                        flowDocTableRow,
                        filterMode));
                }
            }

            return output;
        }

        private static RichTextTableColumn CreateTableColumnFrom(
            TableColumn flowDocTableColumn)
        {
            // An absolute width of 150 gives 150, while Auto or 1* gives WIDTH_FALLBACK, that is
            // 100.
            return new RichTextTableColumn
            {
                Width = flowDocTableColumn.Width.IsAbsolute
                    ? flowDocTableColumn.Width.Value
                    : WIDTH_FALLBACK
            };
        }

        private static RichTextTableRow CreateTableRowFrom(
            TableRow flowDocTableRow,
            EFilterMode filterMode)
        {
            // The row's own properties are not read. Only its cells are converted, in order.
            var output = new RichTextTableRow();
            foreach (var flowDocTableCell in flowDocTableRow.Cells)
            {
                var cell = CreateTableCellFrom(
                    flowDocTableCell,
                    filterMode);
                if (cell != null)
                {
                    output.Cells.Add(cell);
                }
            }

            return output;
        }

        private static RichTextTableCell CreateTableCellFrom(
            TableCell flowDocTableCell,
            EFilterMode filterMode)
        {
            // Spans are read as ints and clamped before the unsigned cast.
            int columnSpan = flowDocTableCell.ColumnSpan;
            int rowSpan = flowDocTableCell.RowSpan;

            // A span of 0 or less becomes 1, so the uint cast below cannot wrap a negative value.
            // For example, 0 becomes 1 and 3 stays 3.
            if (columnSpan <= 0)
            {
                columnSpan = 1;
            }

            if (rowSpan <= 0)
            {
                rowSpan = 1;
            }

            var output = new RichTextTableCell
            {
                ColumnSpan = (uint)columnSpan,
                RowSpan = (uint)rowSpan
            };

            ProcessBlockStyle(
                flowDocTableCell,
                output,
                filterMode);

            foreach (Block flowDocBlock in flowDocTableCell.Blocks)
            {
                var block = CreateBlockFrom(
                    flowDocBlock,
                    filterMode);
                if (block != null)
                {
                    output.Blocks.Add(block);
                }
            }

            return output;
        }

        private static IRichTextBlock? CreateImageBlockFrom(
            BlockUIContainer flowDocContainer,
            EFilterMode filterMode)
        {
            // The container is kept only when its child is an Image. The image is placed in a new
            // paragraph that takes the container's block styles.
            if (CreateFlowImageFrom(flowDocContainer.Child) is { } image)
            {
                var output = new RichTextParagraph();
                ProcessBlockStyle(
                    flowDocContainer,
                    output,
                    filterMode);
                // Justify is changed to Center for these image paragraphs. Left, Right and Center
                // pass through unchanged.
                if (output.Alignment is ERichTextAlignment.Justify)
                {
                    output.Alignment = ERichTextAlignment.Center;
                }

                output.Contents.Add(image);
                return output;
            }

            return null;
        }

        /// <summary>
        /// Hyperlink derives from Span, so it must be tested before Span; if the order were
        /// swapped, every hyperlink would be converted as a plain span. InlineUIContainers convert
        /// only when they hold an Image. Other inline types, such as figures and floaters, return
        /// null.
        /// </summary>
        private static IRichTextFlowContent? CreateFlowContentFrom(
            Inline inline,
            EFilterMode filterMode)
        {
            if (inline is Run flowDocRun)
            {
                return CreateRunFrom(
                    flowDocRun,
                    filterMode);
            }

            if (inline is Hyperlink flowDocHyperlink)
            {
                return CreateHyperlinkFrom(
                    flowDocHyperlink,
                    filterMode);
            }

            if (inline is Span flowDocSpan)
            {
                return CreateSpanFrom(
                    flowDocSpan,
                    filterMode);
            }

            if (inline is InlineUIContainer flowDocContainer)
            {
                return CreateFlowImageFrom(flowDocContainer.Child);
            }

            if (inline is LineBreak)
            {
                return new RichTextLineBreak();
            }

            return null;
        }

        private static RichTextRun CreateRunFrom(
            Run flowDocRun,
            EFilterMode filterMode)
        {
            // The run's text is copied as is, and its styles come only from its local values.
            var output = new RichTextRun(flowDocRun.Text);

            ProcessTextElementStyle(
                flowDocRun,
                output,
                filterMode);

            return output;
        }

        private static IRichTextFlowContent CreateHyperlinkFrom(
            Hyperlink flowDocHyperlink,
            EFilterMode filterMode)
        {
            // The target comes from a string Tag first, then from NavigateUri, and is empty when
            // neither is set.
            var target = flowDocHyperlink.Tag as string
                ?? flowDocHyperlink.NavigateUri?.ToString()
                ?? string.Empty;

            // With no target the hyperlink is converted as a plain span, which keeps its styles
            // and children but no link.
            if (target.Length == 0)
            {
                return CreateSpanFrom(
                    flowDocHyperlink,
                    filterMode);
            }

            var output = new RichTextHyperlink(target);

            ProcessTextElementStyle(
                flowDocHyperlink,
                output,
                filterMode);

            // Children go back through the inline dispatcher, so nested spans, runs and images
            // inside a link are kept.
            foreach (Inline flowDocSubInline in flowDocHyperlink.Inlines)
            {
                var flowSubContent = CreateFlowContentFrom(
                    flowDocSubInline,
                    filterMode);
                if (flowSubContent != null)
                {
                    output.Contents.Add(flowSubContent);
                }
            }

            return output;
        }

        private static RichTextSpan CreateSpanFrom(
            Span flowDocSpan,
            EFilterMode filterMode)
        {
            var output = new RichTextSpan();

            ProcessTextElementStyle(
                flowDocSpan,
                output,
                filterMode);

            foreach (Inline flowDocSubInline in flowDocSpan.Inlines)
            {
                var flowSubContent = CreateFlowContentFrom(
                    flowDocSubInline,
                    filterMode);
                if (flowSubContent != null)
                {
                    output.Contents.Add(flowSubContent);
                }
            }

            return output;
        }

        /// <summary>
        /// Returns null for anything but an Image; otherwise it returns the image's pixels as PNG
        /// bytes together with the element's Height and Width, passed in that order.
        /// </summary>
        private static RichTextImage? CreateFlowImageFrom(UIElement uiElement)
        {
            if (uiElement is not Image image)
            {
                return null;
            }

            var imageEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            // A BitmapSource is encoded directly as a single frame.
            if (image.Source is System.Windows.Media.Imaging.BitmapSource bSrc)
            {
                imageEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bSrc));
            }
            else
            {
                // Any other ImageSource, such as a drawing, is rasterised at its logical size.
                // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                // neighbour, so a width of 10.5 gives 10 and 11.5 gives 12.
                var width = System.Convert.ToInt32(image.Source.Width);
                var height = System.Convert.ToInt32(image.Source.Height);

                var drawingVisual = new DrawingVisual();
                using (var drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawImage(
                        image.Source,
                        new System.Windows.Rect(0, 0, width, height));
                    drawingContext.Close();
                }

                // The render target uses 96 DPI, so one pixel matches one device-independent unit
                // of the width and height above.
                var renderBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    width,
                    height,
                    96,
                    96,
                    PixelFormats.Default);
                renderBitmap.Render(drawingVisual);

                imageEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderBitmap));
            }

            // The stream is disposed when the method returns; ToArray copies its bytes out before
            // that.
            using var memStream = new System.IO.MemoryStream();

            imageEncoder.Save(memStream);

            return new RichTextImage(
                memStream.ToArray(),
                image.Height,
                image.Width);
        }

        /// <summary>
        /// Copies block styles from locally set values only, so values inherited from a parent or
        /// supplied by styles are not seen. RemoveFormat returns before any value is read, and
        /// RemoveFontSize is passed on as a flag.
        /// </summary>
        private static void ProcessBlockStyle(
            DependencyObject depObj,
            IRichTextBlockStyleDef output,
            EFilterMode filterMode)
        {
            if (filterMode == EFilterMode.RemoveFormat)
            {
                return;
            }

            var valueEnum = depObj.GetLocalValueEnumerator();
            while (valueEnum.MoveNext())
            {
                ProcessBlockProperties(
                    valueEnum.Current,
                    output,
                    filterMode == EFilterMode.RemoveFontSize);
            }
        }

        private static void ProcessBlockProperties(
            LocalValueEntry value,
            IRichTextBlockStyleDef output,
            bool ignoreFontSize)
        {
            // TextAlignment is the one block-only property read. Center, Right and Justify map
            // across, and Left or any other value becomes Left.
            if (value.Property == Block.TextAlignmentProperty)
            {
                output.Alignment = (TextAlignment)value.Value switch
                {
                    TextAlignment.Center    => ERichTextAlignment.Center,
                    TextAlignment.Right     => ERichTextAlignment.Right,
                    TextAlignment.Justify   => ERichTextAlignment.Justify,
                    _                       => ERichTextAlignment.Left
                };
            }
            else
            {
                // Every other local value goes to the text element handler, so blocks also pick up
                // bold, italic, font size, underline and flow direction.
                ProcessTextElementProperties(
                    value,
                    output,
                    ignoreFontSize);
            }
        }

        /// <summary>
        /// Same local-value walk as for blocks, but alignment is never considered for inline
        /// elements.
        /// </summary>
        private static void ProcessTextElementStyle(
            TextElement textElement,
            IRichTextFlowContentStyleDef output,
            EFilterMode filterMode)
        {
            if (filterMode == EFilterMode.RemoveFormat)
            {
                return;
            }

            var valueEnum = textElement.GetLocalValueEnumerator();
            while (valueEnum.MoveNext())
            {
                ProcessTextElementProperties(
                    valueEnum.Current,
                    output,
                    filterMode == EFilterMode.RemoveFontSize);
            }
        }

        private static void ProcessTextElementProperties(
            LocalValueEntry value,
            IRichTextFlowContentStyleDef output,
            bool ignoreFontSize)
        {
            // Properties are matched by identity. Local values for properties not tested here are
            // ignored.
            if (value.Property == Inline.FontWeightProperty)
            {
                output.Bold = IsFontWeightBold((System.Windows.FontWeight)value.Value);
            }
            else if (value.Property == Inline.FontStyleProperty)
            {
                output.Italic = IsFontStyleItalic((System.Windows.FontStyle)value.Value);
            }
            else if (value.Property == Inline.FontSizeProperty &&
                     !ignoreFontSize)
            {
                // An 18-point local size gives 18 / 12 = 1.5, and 12 gives 1. The value is skipped
                // entirely when font sizes are filtered out.
                output.FontSizeFactor = GetFontSizeFactor((double)value.Value);
            }
            else if (value.Property == Inline.TextDecorationsProperty)
            {
                // Underline is only ever set to true; strikethrough, overline and baseline
                // decorations are ignored, and a collection without an underline leaves the output
                // unchanged.
                if (((TextDecorationCollection)value.Value).Contains(TextDecorations.Underline[0]))
                {
                    output.Underline = true;
                }
            }
            else if (value.Property == FrameworkElement.FlowDirectionProperty)
            {
                // RightToLeft maps across; any other value becomes LeftToRight.
                output.FlowDirection = (System.Windows.FlowDirection)value.Value == System.Windows.FlowDirection.RightToLeft
                    ? ERichTextFlowDirection.RightToLeft
                    : ERichTextFlowDirection.LeftToRight;
            }
        }

        /// <summary>
        /// The divisor is RichTextConversionHelper.DEFAULT_FONT_SIZE, the same size given to base
        /// documents, so text left at the base size has a factor of 1.
        /// </summary>
        private static double GetFontSizeFactor(
            double fontSize)
        {
            // default font size is 12
            return fontSize / RichTextConversionHelper.DEFAULT_FONT_SIZE;
        }

        /// <summary>
        /// Compares for equality with named weights from SemiBold and DemiBold upward, so any
        /// weight not listed here, such as Normal or Medium, counts as not bold.
        /// </summary>
        private static bool IsFontWeightBold(
            System.Windows.FontWeight fontWeight)
        {
            return fontWeight == System.Windows.FontWeights.Bold ||
                   fontWeight == System.Windows.FontWeights.ExtraBold ||
                   fontWeight == System.Windows.FontWeights.Black ||
                   fontWeight == System.Windows.FontWeights.UltraBold ||
                   fontWeight == System.Windows.FontWeights.DemiBold ||
                   fontWeight == System.Windows.FontWeights.SemiBold ||
                   fontWeight == System.Windows.FontWeights.Heavy;
        }

        /// <summary>
        /// Oblique text is treated as italic as well.
        /// </summary>
        private static bool IsFontStyleItalic(
            System.Windows.FontStyle fontStyle)
        {
            return fontStyle == System.Windows.FontStyles.Italic ||
                   fontStyle == System.Windows.FontStyles.Oblique;
        }
    }
}
