/*
 * Turns a rich-text tree of sections, paragraphs, lists, tables and inline content into MigraDoc
 * paragraphs and tables on a ContentTarget. Render stores the optional first-paragraph override,
 * then RenderBlocks and RenderBlock recurse by block type. At each level the parent style is
 * merged into a resolved style object, so leaf nodes never walk a style chain. EPosition flags
 * travel only to the first and last child, so just the final paragraph of a compact render loses
 * its trailing space, and the shared list-depth counter picks marker styles for nested lists. The
 * static helpers give callers the plain text of a section's first paragraph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using PdfSharpCore.Drawing;
using PelteRa.Models.Common.RichText;
using Utilities.DotNet.Collections;
using Hyperlink = MigraDocCore.DocumentObjectModel.Hyperlink;

namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers
{
	internal sealed class RichTextRenderer
	{
		/// <summary>
		/// Single is First|Last, so a compact render marks the outermost block as both. Of these
		/// flags, only Last changes output, by zeroing a paragraph's space after.
		/// </summary>
		[Flags]
		private enum EPosition
		{
			None = 0,
			First = 1,
			Last = 2,
			Single = 3
		}

		/// <summary>
		/// List indent in points, used when a list has no indent of its own or a non-positive one.
		/// </summary>
		private const double LIST_INDENT = 14.0;

		/// <summary>
		/// Nesting depth of the lists being rendered. RenderList raises it around its items, and
		/// items get it as a 0-based Depth for choosing markers.
		/// </summary>
		private int m_listDepth;

		private readonly RichTextRenderSettings m_settings;

		// When set, the first paragraph each Render() call emits is overridden to
		// carry this MigraDoc style name and indent, and has the heading prefix
		// prepended as colored plain text (a nested section's header). Used by
		// callers whose first source paragraph is a section heading that flows on
		// the same line as other content and thus cannot simply be rendered in
		// the content area. Consumed by the first paragraph of any source section
		// nested directly inside the one being rendered too (a heading followed
		// by a multi-block section yields such a section as its first child).
		private string? m_firstParagraphStyle;
		/// <summary>
		/// Set at the start of each Render only when a style name is given, and cleared by the
		/// first paragraph that takes the override.
		/// </summary>
		private bool m_firstParagraphPending;
		private string? m_headingPrefix;
		/// <summary>
		/// Called with the overridden first paragraph after its contents have been added.
		/// </summary>
		private Action<MigraDocCore.DocumentObjectModel.Paragraph>? m_onFirstParagraph;

		public RichTextRenderer(RichTextRenderSettings settings)
		{
			m_settings = settings;
		}

		/// <summary>
		/// With compact set, the last rendered block gets no space after; otherwise every paragraph
		/// keeps its trailing space. The section is passed as its own parent style, so its values
		/// form the base for every descendant.
		/// </summary>
		public void Render(
			ContentTarget target,
			RichTextSection section,
			double indent = 0.0,
			bool compact = true,
			string? firstParagraphStyle = null,
			string? headingPrefix = null,
			Action<MigraDocCore.DocumentObjectModel.Paragraph>? onFirstParagraph = null)
		{
			m_firstParagraphStyle = firstParagraphStyle;
			m_firstParagraphPending = firstParagraphStyle is not null;
			m_headingPrefix = headingPrefix;
			m_onFirstParagraph = onFirstParagraph;

			RenderBlocks(
				target,
				section,
				section,
				indent,
				compact ? EPosition.Single : EPosition.None,
				null);

			// Prefix and callback are dropped after each call; the pending flag is reset by the
			// next Render before use.
			m_headingPrefix = null;
			m_onFirstParagraph = null;
		}

		// Plain text of the first non-empty paragraph of a source section,
		// recursing into nested sections. Returns an empty string if there is
		// none.
		public static string FirstParagraphText(RichTextSection section)
		{
			foreach (var block in section.Blocks)
			{
				if (block is RichTextParagraph paragraph)
				{
					// FlowText adds no text for images, so a paragraph holding only an image
					// counts as empty and is skipped.
					var text = FlowText(paragraph.Contents).Trim();
					if (text.Length > 0)
					{
						return text;
					}

					continue;
				}

				// Lists and tables are skipped, so text inside them is never returned.
				if (block is RichTextSection nested)
				{
					var text = FirstParagraphText(nested);
					if (text.Length > 0)
					{
						return text;
					}
				}
			}

			return string.Empty;
		}

		// Whether a source section has any rendered blocks beyond its first
		// paragraph, so a caller that consumes the paragraph (e.g. as a row
		// title) can tell whether the rest still needs its own space.
		public static bool HasContentBeyondFirstParagraph(RichTextSection section)
		{
			// Only the very first block is excused, and only if it is a paragraph, even an empty
			// one. So [empty paragraph, "Hi"] gives true, while a leading nested section counts as
			// content at once.
			var first = true;
			foreach (var block in section.Blocks)
			{
				if (first && block is RichTextParagraph)
				{
					first = false;
					continue;
				}

				// Later paragraphs with no text (including image-only ones) are ignored, and any
				// other block type counts as content.
				if (block is RichTextParagraph paragraph &&
				    FlowText(paragraph.Contents).Trim().Length == 0)
				{
					continue;
				}

				return true;
			}

			return false;
		}

		private void RenderBlocks(
			ContentTarget target,
			IRichTextBlockContainer container,
			RichTextBlockStyleDef parentStyle,
			double indent,
			EPosition position,
			ListItemInfo? listItemInfo)
		{
			// An empty container gives -1, so the loop does not run and nothing is emitted.
			var lastBlockIndex = container.Blocks.Count - 1;
			for (var blockIndex = 0; blockIndex <= lastBlockIndex; ++blockIndex)
			{
				var block = container.Blocks[blockIndex];
				var blockPosition = EPosition.None;
				// A child gets First or Last only if the container had it and the child sits at
				// that end, so Last reaches just the deepest last block.
				if (position.HasFlag(EPosition.First) && blockIndex == 0)
				{
					blockPosition |= EPosition.First;
				}

				if (position.HasFlag(EPosition.Last) && blockIndex == lastBlockIndex)
				{
					blockPosition |= EPosition.Last;
				}

				RenderBlock(
					target,
					block,
					parentStyle,
					indent,
					blockPosition,
					blockIndex == 0 ? listItemInfo : null);
			}
		}

		private void RenderBlock(
			ContentTarget target,
			IRichTextBlock block,
			RichTextBlockStyleDef parentStyle,
			double indent,
			EPosition position,
			ListItemInfo? listItemInfo)
		{
			// Block types other than these four are skipped.
			switch (block)
			{
				case RichTextSection section:
					// A nested section passes its position and list info through, so its first
					// paragraph can still take a marker or the heading override.
					RenderBlocks(target, section, MergeBlockStyle(parentStyle, section), indent, position, listItemInfo);
					break;

				case RichTextParagraph paragraph:
					RenderParagraph(
						target,
						paragraph,
						MergeBlockStyle(parentStyle, paragraph),
						indent,
						position,
						listItemInfo);
					break;

				case RichTextList list:
					RenderList(target, list, MergeBlockStyle(parentStyle, list), indent, position);
					break;

				case RichTextTable table:
					RenderTable(target, table, MergeBlockStyle(parentStyle, table), indent);
					break;
			}
		}

		private void RenderParagraph(
			ContentTarget target,
			RichTextParagraph richTextParagraph,
			RichTextBlockStyleDef style,
			double indent,
			EPosition position,
			ListItemInfo? listItemInfo)
		{
			var paragraph = target.AddParagraph();

			// The override bypasses ApplyStyle, the paragraph's own Indent, spacing and any list
			// marker; the named style has to supply those.
			if (m_firstParagraphPending)
			{
				m_firstParagraphPending = false;
				paragraph.Style = m_firstParagraphStyle;
				paragraph.Format.LeftIndent = Unit.FromPoint(indent);

				if (!string.IsNullOrEmpty(m_headingPrefix))
				{
					// Two spaces separate the prefix from the heading text. The prefix is never
					// bold and is at least 8 pt.
					var prefix = paragraph.AddFormattedText(m_headingPrefix + "  ");
					prefix.Color = PelteRaHouseStyle.MutedColor;
					prefix.Bold = false;
					prefix.Size = Unit.FromPoint(Math.Max(8.0, m_settings.FontSize));
				}

				// In heading mode, runs only switch italic or underline on; bold and size come
				// from the named style.
				RenderFlow(paragraph, richTextParagraph.Contents, style, target.Width, headingParagraph: true);
				m_onFirstParagraph?.Invoke(paragraph);
				return;
			}

			ApplyStyle(paragraph, style);
			paragraph.Format.LeftIndent = Unit.FromPoint(indent);
			if (richTextParagraph.Indent > 0.0)
			{
				// The paragraph's own indent is scaled by 0.75 and added, e.g. Indent 40 adds 30
				// pt.
				paragraph.Format.LeftIndent += Unit.FromPoint(richTextParagraph.Indent * 0.75);
			}

			paragraph.Format.SpaceBefore = Unit.Zero;
			// For example, FontSize 10 gives 3.5 pt after; the last block of a compact render gets
			// none.
			paragraph.Format.SpaceAfter = Unit.FromPoint(m_settings.FontSize * 0.35);
			if (position.HasFlag(EPosition.Last))
			{
				paragraph.Format.SpaceAfter = Unit.Zero;
			}

			if (listItemInfo is not null)
			{
				// Hanging indent: the first line starts MarkerGutter points left of the item's
				// indent for the marker, and the tab to the stop at indent brings the text after
				// it in line with wrapped lines.
				paragraph.Format.FirstLineIndent = Unit.FromPoint(-listItemInfo.MarkerGutter);
				paragraph.Format.TabStops.ClearAll();
				paragraph.Format.AddTabStop(Unit.FromPoint(indent), TabAlignment.Left);
				paragraph.AddText(ListMarker(listItemInfo));
				paragraph.AddTab();
			}

			RenderFlow(paragraph, richTextParagraph.Contents, style, target.Width, headingParagraph: false);
		}

		private void RenderList(
			ContentTarget target,
			RichTextList list,
			RichTextBlockStyleDef parentStyle,
			double indent,
			EPosition position)
		{
			var lastItemIndex = list.Items.Count - 1;
			// Worked out once per list from the width before the items narrow it.
			var listIndent = ListIndentOf(list, target.Width);

			// Raised for the items and lowered afterwards, so a list nested in an item sees a
			// depth one higher.
			++m_listDepth;
			for (var itemIndex = 0; itemIndex <= lastItemIndex; ++itemIndex)
			{
				var item = list.Items[itemIndex];
				var style = MergeBlockStyle(parentStyle, item);
				var listItemInfo = new ListItemInfo(
					list.ListType,
					itemIndex,
					m_listDepth - 1,
					listIndent);
				var itemPosition = EPosition.None;
				if (position.HasFlag(EPosition.First) && itemIndex == 0)
				{
					itemPosition |= EPosition.First;
				}

				if (position.HasFlag(EPosition.Last) && itemIndex == lastItemIndex)
				{
					itemPosition |= EPosition.Last;
				}

				// The marker occupies a gutter: the item's blocks render into a
				// narrowed area, so wrapped lines of the first paragraph cannot
				// run under the marker (the marker is printed with
				// FirstLineIndent = -MarkerGutter from the item's indent).
				RenderBlocks(
					target.Narrowed(listIndent),
					item,
					style,
					indent + listIndent,
					itemPosition,
					listItemInfo);
			}

			--m_listDepth;
		}

		/// <summary>
		/// Example: Indent 40 in a 300 pt width gives 30 pt. Indent 200 gives 150, which is capped
		/// to 100 (a third of the width).
		/// </summary>
		private static double ListIndentOf(RichTextList list, double availableWidth)
		{
			if (!list.HasIndent)
			{
				return LIST_INDENT;
			}

			var nestedIndent = list.Indent * 0.75;
			var maximumIndent = availableWidth / 3.0;
			if (nestedIndent <= 0.0)
			{
				return LIST_INDENT;
			}

			return nestedIndent > maximumIndent ? maximumIndent : nestedIndent;
		}

		/// <summary>
		/// Styles cycle every three depths. Numbered lists go 1., a., i., then back to 1.; bullets
		/// go •, –, ·.
		/// </summary>
		private static string ListMarker(ListItemInfo info)
		{
			var markerType = info.Depth % 3;
			if (info.ListType == ERichTextListType.Numbered)
			{
				return markerType switch
				{
					0 => $"{info.Index + 1}.",
					1 => ToLetters(info.Index) + ".",
					_ => ToRoman(info.Index + 1) + "."
				};
			}

			return markerType switch
			{
				0 => "•",
				1 => "–",
				_ => "·"
			};
		}

		/// <summary>
		/// Bijective base-26 lettering: 0→a, 25→z, 26→aa (26%26 gives a, then 26/26-1=0 gives
		/// another a), 27→ab.
		/// </summary>
		private static string ToLetters(int index)
		{
			var result = string.Empty;
			do
			{
				var character = (char)('a' + index % 26);
				result = character + result;
				index = index / 26 - 1;
			}
			while (index >= 0);

			return result;
		}

		/// <summary>
		/// Greedy subtraction over the symbol table, e.g. 14 → x, then iv → "xiv". Values outside
		/// 1–3999 fall back to decimal digits.
		/// </summary>
		private static string ToRoman(int number)
		{
			if (number <= 0 || number >= 4000)
			{
				return number.ToString();
			}

			(int value, string text)[] symbols =
			{
				(1000, "m"),
				(900, "cm"),
				(500, "d"),
				(400, "cd"),
				(100, "c"),
				(90, "xc"),
				(50, "l"),
				(40, "xl"),
				(10, "x"),
				(9, "ix"),
				(5, "v"),
				(4, "iv"),
				(1, "i")
			};
			var builder = new System.Text.StringBuilder();
			foreach (var symbol in symbols)
			{
				while (number >= symbol.value)
				{
					builder.Append(symbol.text);
					number -= symbol.value;
				}
			}

			return builder.ToString();
		}

		private void RenderTable(
			ContentTarget target,
			RichTextTable richTextTable,
			RichTextBlockStyleDef parentStyle,
			double indent)
		{
			var table = target.AddTable();
			PelteRaHouseStyle.StyleTable(table);
			table.Rows.LeftIndent = Unit.FromPoint(indent);
			table.Format.SpaceBefore = Unit.FromPoint(3.0);
			table.Format.SpaceAfter = Unit.FromPoint(m_settings.FontSize * 0.5);
			// Left plus right padding is 6 pt, matching the cellWidth - 6.0 used for cell content.
			table.LeftPadding = Unit.FromPoint(3.0);
			table.RightPadding = Unit.FromPoint(3.0);
			table.TopPadding = Unit.FromPoint(2.0);
			table.BottomPadding = Unit.FromPoint(2.0);

			// Source widths are scaled by 0.75 with a 20 pt floor. If their sum exceeds the space
			// (width minus indent minus 4, at least 60), all shrink by the same factor, e.g.
			// 150+150 in 200 pt → 100 each.
			var columnWidths = richTextTable.Columns
				.Select(column => Math.Max(20.0, column.Width * 0.75))
				.ToArray();
			var availableWidth = Math.Max(
				60.0,
				target.Width - indent - 4.0);
			var totalWidth = columnWidths.Sum();
			if (totalWidth > availableWidth)
			{
				var factor = availableWidth / totalWidth;
				for (var columnIndex = 0; columnIndex < columnWidths.Length; ++columnIndex)
				{
					columnWidths[columnIndex] *= factor;
				}
			}

			foreach (var columnWidth in columnWidths)
			{
				table.AddColumn(Unit.FromPoint(columnWidth));
			}

			var columnCount = richTextTable.Columns.Count;
			var rowCount = richTextTable.Rows.Count;
			// For each column, how many more rows are covered by a cell spanning down from an
			// earlier row.
			var remainingRowCounts = new uint[columnCount];
			var rowIndex = 0;
			foreach (var richTextRow in richTextTable.Rows)
			{
				var row = table.AddRow();
				row.VerticalAlignment = VerticalAlignment.Top;

				var columnIndex = 0;
				foreach (var richTextCell in richTextRow.Cells)
				{
					// Columns still covered by a row span from above are skipped, using up one row
					// of their count.
					while (columnIndex < columnCount && remainingRowCounts[columnIndex] > 0)
					{
						--remainingRowCounts[columnIndex];
						++columnIndex;
					}

					if (columnIndex >= columnCount)
					{
						throw new InvalidOperationException($"Invalid table structure (row {rowIndex + 1}): more defined cells than expected");
					}

					var cell = row.Cells[columnIndex];
					// Spans are clamped to the table edges, e.g. ColumnSpan 3 at column index 2 of
					// 4 becomes MergeRight 1.
					cell.MergeRight = Math.Clamp((int)richTextCell.ColumnSpan - 1, 0, columnCount - 1 - columnIndex);
					cell.MergeDown = Math.Clamp((int)richTextCell.RowSpan - 1, 0, rowCount - 1 - rowIndex);

					var cellWidth = 0.0;
					// Walks the columns the cell covers, stopping after MergeRight+1, so a clamped
					// span claims only columns inside the table.
					for (var cellColumnSpan = 0u; cellColumnSpan < richTextCell.ColumnSpan && cellColumnSpan <= cell.MergeRight; ++cellColumnSpan)
					{
						if (columnIndex >= columnCount)
						{
							throw new InvalidOperationException($"Invalid table structure (row {rowIndex + 1}): more defined cells than expected");
						}

						// A covered column inside this cell's span means it overlaps a
						// row-spanning cell above.
						if (remainingRowCounts[columnIndex] > 0)
						{
							throw new InvalidOperationException($"Invalid table structure (row {rowIndex + 1}, column {columnIndex + 1}): overlapping cells due to incorrect row or column spans");
						}

						// RowSpan 1 stores 0, so the column is free on the next row.
						remainingRowCounts[columnIndex] = richTextCell.RowSpan - 1;
						cellWidth += columnWidths[columnIndex];
						++columnIndex;
					}

					// Cell contents render at zero indent as a compact block, so their last
					// paragraph has no trailing space. m_listDepth is left as is, so a list in a
					// cell continues the outer depth.
					RenderBlocks(
						new ContentTarget(cell, cellWidth - 6.0),
						richTextCell,
						MergeBlockStyle(parentStyle, richTextCell),
						0.0,
						EPosition.Single,
						null);
				}

				// Columns after the row's last defined cell still count down their row spans, so
				// the counts stay in step with the rows.
				while (columnIndex < columnCount)
				{
					if (remainingRowCounts[columnIndex] > 0)
					{
						--remainingRowCounts[columnIndex];
					}

					++columnIndex;
				}

				++rowIndex;
			}
		}

		private void RenderFlow(
			MigraDocCore.DocumentObjectModel.Paragraph paragraph,
			IListEx<IRichTextFlowContent> contents,
			RichTextFlowContentStyleDef parentStyle,
			double width,
			bool headingParagraph)
		{
			foreach (var content in contents)
			{
				// Content types not listed here add nothing.
				switch (content)
				{
					case RichTextRun run:
						var style = MergeInlineStyle(parentStyle, run);
						var formatted = paragraph.AddFormattedText(run.Text ?? string.Empty);
						if (headingParagraph)
						{
							if (style.Italic == true)
							{
								formatted.Italic = true;
							}

							if (style.Underline == true)
							{
								formatted.Underline = Underline.Single;
							}
						}
						else
						{
							ApplyStyle(formatted, style);
						}

						break;

					case RichTextImage image:
						RenderImage(paragraph, image, width);
						break;

					case RichTextLineBreak:
						paragraph.AddLineBreak();
						break;

					// A hyperlink always gets full link styling, even inside a heading paragraph.
					case RichTextHyperlink link:
						RenderHyperlink(paragraph, link, MergeInlineStyle(parentStyle, link));
						break;

					case RichTextSpan span:
						RenderFlow(
							paragraph,
							span.Contents,
							MergeInlineStyle(parentStyle, span),
							width,
							headingParagraph);
						break;
				}
			}
		}

		private void RenderImage(
			MigraDocCore.DocumentObjectModel.Paragraph paragraph,
			RichTextImage image,
			double width)
		{
			double pointWidth;
			double pointHeight;
			try
			{
				// The bytes are read only to measure the image; the image itself is added later
				// from the same bytes. Any failure while reading them, a null Content included,
				// skips the image without output.
				using var imageStream = new MemoryStream(
					image.Content,
					index: 0,
					count: image.Content.Length,
					writable: false,
					publiclyVisible: true);
				var ximage = XImage.FromStream(() => imageStream);
				pointWidth = ximage.PointWidth * 0.75;
				pointHeight = ximage.PointHeight * 0.75;
			}
			catch
			{
				return;
			}

			if (pointWidth <= 0.0 || pointHeight <= 0.0)
			{
				return;
			}

			// The scale never enlarges the image. Example: 400×300 pt with width 200 and
			// MaxImageHeight 300 gives min(1, 0.5, 1) = 0.5, so 200 pt wide, and the height
			// follows through LockAspectRatio.
			var scale = Math.Min(1.0, Math.Min(width / pointWidth, m_settings.MaxImageHeight / pointHeight));
			var graphic = paragraph.AddImage(ExportImageSource.FromBytes(image.Content));
			graphic.Width = Unit.FromPoint(pointWidth * scale);
			graphic.LockAspectRatio = true;
		}

		private void RenderHyperlink(
			MigraDocCore.DocumentObjectModel.Paragraph paragraph,
			RichTextHyperlink richTextHyperlink,
			RichTextFlowContentStyleDef style)
		{
			var target = richTextHyperlink.Target ?? string.Empty;
			Hyperlink? link = null;
			string? externalNameSuffix = null;
			// A same-document target with an item id and a resolvable bookmark becomes a bookmark
			// link. Another document's target gets a muted name suffix and no link. An absolute
			// URI becomes a web link. Any other case leaves link null.
			if (RichTextHyperlinkTarget.IsProjectTarget(target))
			{
				if (RichTextHyperlinkTarget.TryParse(
					target,
					out var documentId,
					out var referencedItemId))
				{
					if (documentId == m_settings.DocumentId && referencedItemId is not null)
					{
						var bookmark = m_settings.BookmarkForItem?.Invoke(referencedItemId.Value);
						if (bookmark is not null)
						{
							link = paragraph.AddHyperlink(bookmark, HyperlinkType.Bookmark);
						}
					}
					else if (documentId != m_settings.DocumentId)
					{
						var documentName = m_settings.DocumentNameResolver?.Invoke(documentId);
						if (!string.IsNullOrEmpty(documentName))
						{
							externalNameSuffix = " (" + documentName + ")";
						}
					}
				}
			}
			else if (Uri.TryCreate(target, UriKind.Absolute, out _))
			{
				link = paragraph.AddHyperlink(target, HyperlinkType.Web);
			}

			// With no link, the runs go straight onto the paragraph but still look like a link.
			RenderHyperlinkContents(paragraph, link, richTextHyperlink.Contents, style);

			if (externalNameSuffix is not null)
			{
				var suffix = paragraph.AddFormattedText(externalNameSuffix);
				suffix.Color = PelteRaHouseStyle.MutedColor;
				// The suffix is one point smaller than body text, but not below 7 pt.
				suffix.Size = Unit.FromPoint(Math.Max(7.0, m_settings.FontSize - 1.0));
			}
		}

		// Renders link contents, preserving inline runs, spans, and line breaks.
		private void RenderHyperlinkContents(
			MigraDocCore.DocumentObjectModel.Paragraph paragraph,
			Hyperlink? link,
			IListEx<IRichTextFlowContent> contents,
			RichTextFlowContentStyleDef parentStyle)
		{
			// Images and nested hyperlinks inside link contents are dropped, and line breaks go
			// onto the paragraph, not the link.
			foreach (var content in contents)
			{
				switch (content)
				{
					case RichTextRun run:
					{
						var linked = link is not null
							? link.AddFormattedText(run.Text ?? string.Empty)
							: paragraph.AddFormattedText(run.Text ?? string.Empty);
						ApplyStyle(linked, MergeInlineStyle(parentStyle, run));
						// Underline and link color override whatever the merged style set.
						linked.Underline = Underline.Single;
						linked.Color = PelteRaHouseStyle.LinkColor;
						break;
					}

					case RichTextLineBreak:
						paragraph.AddLineBreak();
						break;

					case RichTextSpan span:
						RenderHyperlinkContents(
							paragraph,
							link,
							span.Contents,
							MergeInlineStyle(parentStyle, span));
						break;
				}
			}
		}

		/// <summary>
		/// Line breaks become single spaces, so "a", break, "b" gives "a b".
		/// </summary>
		private static string FlowText(IListEx<IRichTextFlowContent> contents)
		{
			var parts = new List<string>();
			foreach (var content in contents)
			{
				switch (content)
				{
					case RichTextRun run:
						parts.Add(run.Text ?? string.Empty);
						break;

					case RichTextSpan span:
						parts.Add(FlowText(span.Contents));
						break;

					case RichTextHyperlink link:
						parts.Add(FlowText(link.Contents));
						break;

					case RichTextLineBreak:
						parts.Add(" ");
						break;
				}
			}

			return string.Concat(parts);
		}

		// Produces an effective style object that layers the block's own values on
		// top of the inherited ones, so the per-node style has no further access to
		// the parent style chain.
		private static RichTextBlockStyleDef MergeBlockStyle(
			RichTextBlockStyleDef parent,
			RichTextBlockStyleDef own)
		{
			return new EffectiveBlockStyle(parent, own);
		}

		private static RichTextFlowContentStyleDef MergeInlineStyle(
			RichTextFlowContentStyleDef parent,
			RichTextFlowContentStyleDef own)
		{
			return new EffectiveInlineStyle(parent, own);
		}

		private static void CopyEffective(
			RichTextFlowContentStyleDef target,
			RichTextFlowContentStyleDef parent,
			RichTextFlowContentStyleDef own)
		{
			// The node's own non-null value wins, otherwise the parent's resolved one: parent Bold
			// true with own null gives true, and own false gives false.
			target.Bold = own.Bold ?? parent.Bold;
			target.Italic = own.Italic ?? parent.Italic;
			target.Underline = own.Underline ?? parent.Underline;
			target.FontSizeFactor = own.FontSizeFactor ?? parent.FontSizeFactor;
			target.FlowDirection = own.FlowDirection ?? parent.FlowDirection;
		}

		private void ApplyStyle(FormattedText formatted, RichTextFlowContentStyleDef style)
		{
			// Null counts as off. Size is rounded to two decimals, e.g. FontSize 10 with factor
			// 1.15 gives 11.5 pt.
			formatted.Bold = style.Bold == true;
			formatted.Italic = style.Italic == true;
			formatted.Underline = style.Underline == true ? Underline.Single : Underline.None;
			formatted.Size = Unit.FromPoint(Math.Round(m_settings.FontSize * (style.FontSizeFactor ?? 1.0), 2));
		}

		private void ApplyStyle(
			MigraDocCore.DocumentObjectModel.Paragraph paragraph,
			RichTextBlockStyleDef style)
		{
			// A null alignment leaves the paragraph's existing alignment; unknown values map to
			// Left.
			if (style.Alignment is not null)
			{
				paragraph.Format.Alignment = style.Alignment switch
				{
					ERichTextAlignment.Center => ParagraphAlignment.Center,
					ERichTextAlignment.Right => ParagraphAlignment.Right,
					ERichTextAlignment.Justify => ParagraphAlignment.Justify,
					_ => ParagraphAlignment.Left
				};
			}

			// Block styles carry the inline properties too (copied through CopyEffective), so they
			// set the paragraph's default font.
			paragraph.Format.Font.Bold = style.Bold == true;
			paragraph.Format.Font.Italic = style.Italic == true;
			paragraph.Format.Font.Underline = style.Underline == true ? Underline.Single : Underline.None;
			paragraph.Format.Font.Size = Unit.FromPoint(Math.Round(m_settings.FontSize * (style.FontSizeFactor ?? 1.0), 2));
		}

		/// <summary>
		/// Resolved values are copied in at construction and do not follow later changes to the
		/// parent or own style.
		/// </summary>
		private sealed class EffectiveInlineStyle : RichTextFlowContentStyleDef
		{
			public EffectiveInlineStyle(RichTextFlowContentStyleDef parent, RichTextFlowContentStyleDef own)
			{
				CopyEffective(this, parent, own);
			}
		}

		private sealed class EffectiveBlockStyle : RichTextBlockStyleDef
		{
			public EffectiveBlockStyle(RichTextBlockStyleDef parent, RichTextBlockStyleDef own)
			{
				CopyEffective(this, parent, own);
				Alignment = own.Alignment ?? parent.Alignment;
			}
		}
	}
}
