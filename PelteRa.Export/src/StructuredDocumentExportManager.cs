using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.IO;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.AttachedProperties;
using Table = MigraDocCore.DocumentObjectModel.Tables.Table;

namespace PelteRa.Export
{
	/// <summary>
	/// Manages the exporting of a document, including generating and rendering the document.
	/// </summary>
	public partial class StructuredDocumentExportManager : IStructuredDocumentExportManager
	{
		// The structured document to export
		private readonly IStructuredDocument m_structuredDocument;
		// The list of table column information
		private readonly List<TableColumnInfoStruct> m_tableColumnInfos;
		// The name of the template to use
		private readonly string m_templateName;
		// The title of the document
		private readonly string m_documentTitle;
		// The format to use for date and time values
		private readonly string m_dateTimeFormat;
		// Default date and time format
		public const string DEFAULT_DATE_FORMAT = "d";
		// The MigraDoc document instance.
		public Document MigraDocDocument => m_document;

		// Get the DDL representation of the document
		public string DocumentDdl => DdlWriter.WriteToString(MigraDocDocument);

		// The underlying document
		private Document m_document = new();

		/// <summary>
		/// Initializes a new instance of the <see cref="StructuredDocumentExportManager"/> class.
		/// </summary>
		/// <param name="structuredDocument">The structured document to export.</param>
		/// <param name="tableColumnInfos">The list of table column information.</param>
		/// <param name="templateName">The name of the template to use. Default is "PelteRa.Export.Resources.DefaultTemplate.mdddl".</param>
		/// <param name="dateTimeFormat">The format to use for date and time values. Default is "d".</param>
		public StructuredDocumentExportManager(
			IStructuredDocument structuredDocument,
			IEnumerable<TableColumnInfoStruct> tableColumnInfos,
			string templateName = Constants.DEFAULT_TEMPLATE_RESOURCE, 
			string dateTimeFormat = DEFAULT_DATE_FORMAT)
		{
			// Only a reference is kept; items and their styles are read later during generation,
			// and style inheritance writes inherited values back into those items.
			m_structuredDocument = structuredDocument;
			// Copied so the column list cannot change between computing widths and filling cells;
			// column order here fixes the cell index of each attribute.
			m_tableColumnInfos = new List<TableColumnInfoStruct>(tableColumnInfos);
			m_templateName = templateName;
			// Throws if the document has no file or path; the title is the file name without
			// folder or extension.
			m_documentTitle = Path.GetFileNameWithoutExtension(structuredDocument.File.FullPath);
			m_dateTimeFormat = dateTimeFormat;

			// The whole table is built in the constructor, so every later call works from a
			// snapshot taken here and items changed afterwards are not reflected.
			GenerateDocument();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StructuredDocumentExportManager"/> class.
		/// </summary>
		/// <param name="structuredDocument">The structured document to export.</param>
		/// <param name="gridViewColumnInfos">The list of grid view column information.</param>
		/// <param name="templateName">The name of the template to use. Default is "PelteRa.Export.Resources.DefaultTemplate.mdddl".</param>
		public StructuredDocumentExportManager(
			IStructuredDocument structuredDocument,
			IObservableReadOnlyList<IGridViewColumnInfo> gridViewColumnInfos,
			string templateName = Constants.DEFAULT_TEMPLATE_RESOURCE)
			: this(structuredDocument,
			gridViewColumnInfos.Select(g => new TableColumnInfoStruct(g.Name, g.Width)),
			templateName, DEFAULT_DATE_FORMAT)
		{
		}

		/// <summary>
		/// Saves the structured document as a PDF file.
		/// </summary>
		/// <param name="filePath">The file path to save the PDF file.</param>
		public void SaveAsPdf(string filePath)
		{
			// Round-trips through DDL so the renderer gets a fresh document rather than the stored
			// one.
			var document = DdlReader.DocumentFromString(DocumentDdl);
			PdfDocumentRenderer renderer = new(true)
			{
				Document = document,
			};
			renderer.RenderDocument();
			renderer.PdfDocument.Save(filePath);
		}

		/// <summary>
		/// Prints the structured document.
		/// </summary>
		public void Print()
		{
			// Printing only opens the preview; any printing happens from that dialog.
			ShowPreviewDialog(m_documentTitle);
		}

		/// <summary>
		/// Shows a preview dialog for the structured document.
		/// </summary>
		/// <param name="title">The title of the preview dialog.</param>
		public void ShowPreviewDialog(string? title = null)
		{
			// The creator is looked up on every call, so a service registered after construction
			// is still found.
			var viewerCreator = ServiceProvider.GetGlobalService<IDocumentViewerDialogCreator>()
				?? throw new InvalidOperationException("Document viewer dialog creator service is not available.");
			// The dialog gets DDL text, not the document object, so it renders its own copy.
			IDocumentViewerDialog dlg = viewerCreator.CreateDialog(DocumentDdl, title ?? m_documentTitle);
			dlg.ShowDialog();
		}

		/// <summary>
		/// Writes the Ddl document to a file.
		/// </summary>
		/// <param name="filePath">The file path to write the Ddl document.</param>
		public void WriteDdlDocument(string filePath)
		{
			DdlWriter.WriteToFile(MigraDocDocument, filePath);
		}

		/// <summary>
		/// Generates the document based on the specified template.
		/// </summary>
		private void GenerateDocument()
		{
			// Template names are manifest resource names, meaning the default namespace plus
			// folder plus file name; a wrong name gives null and is turned into
			// FileNotFoundException.
			using var stream = GetResourceTemplateStream(m_templateName) ?? throw new FileNotFoundException("Template file not found.", m_templateName);
			DdlReader ddlReader = new(stream);

			var doc = ddlReader.ReadDocument();

			// Set the title of the document
			var title = MigraDocUtilities.FindText(doc, Constants.DOCUMENT_TITLE_TAG)
				?? throw new InvalidOperationException("Text with tag #DOCUMENTTITLE# not found in template.");
			// The template must contain this exact placeholder text; it is replaced, not appended
			// to.
			title.Content = m_documentTitle;

			// Get the table from the template
			var table = MigraDocUtilities.Find<Table>(doc, t => t.Comment == Constants.TABLE_REPORT_TAG)
				?? throw new InvalidOperationException("Table with tag #TESTREPORT# not found in template.");
			// Computed before any scaling, and not used afterwards.
			var totalTableIndent = table.Format.LeftIndent + table.Format.RightIndent;

			// If widths are not set, take 100 for each column.
			var widths = m_tableColumnInfos.Select(ci => double.IsNaN(ci.Width) ? Constants.DEFAULT_NAN_COLUMN_WIDTH : ci.Width);
			var totalTableWidthPt = widths.Sum();
			// Usable width is fixed at 19 cm (about 538.6 pt) regardless of the template page
			// setup.
			var pageContentWidthPt = Unit.FromCentimeter(Constants.DEFAULT_PAGE_CONTENT_WIDTH).Point;
			// Also applied when the table is narrower, widening columns. Example: three 300 pt
			// columns give 538.58 / 900 = 0.60. Zero columns give a zero sum and an infinite
			// factor.
			var tableScaleFactor = Math.Round(pageContentWidthPt / totalTableWidthPt, 2);

			// Fonts and spacing shrink only when the table overflows; column widths are scaled in
			// both directions.
			if (totalTableWidthPt > pageContentWidthPt)
			{
				// scale down all values in the table
				table.Format.Font.Size *= tableScaleFactor;
				table.Format.LeftIndent *= tableScaleFactor;
				table.Format.RightIndent *= tableScaleFactor;
				table.Format.SpaceBefore *= tableScaleFactor;
				table.Format.SpaceAfter *= tableScaleFactor;
			}

			// Read after scaling so headers and cell text use the reduced size.
			Unit defaultFontSize = table.Format.Font.Size;

			// Add the columns to the table with calculated width
			foreach (var width in widths)
			{
				// Cast from double to Unit is in points.
				table.AddColumn((Unit)(width * tableScaleFactor));
			}

			// Add header row
			Row headerRow = table.AddRow();
			// Marks the row as a repeating header on each page.
			headerRow.HeadingFormat = true;

			// Fill header row with column titles
			for (int i = 0; i < m_tableColumnInfos.Count; i++)
			{
				// Header cells are addressed by index, so column count must match the info list.
				Paragraph headerParagraph = headerRow[i].AddParagraph(m_tableColumnInfos[i].Name);
				headerParagraph.Format.Font.Bold = true;
				headerParagraph.Format.Font.Size = defaultFontSize;
				headerParagraph.Format.Alignment = ParagraphAlignment.Center;
				// Half the table spacing keeps the header compact.
				headerParagraph.Format.SpaceBefore = table.Format.SpaceBefore * 0.5;
				headerParagraph.Format.SpaceAfter = table.Format.SpaceAfter * 0.5;
			}

			// Fill the table with data
			foreach (var item in m_structuredDocument.Items)
			{
				// Add a new row to the table
				Row row = table.AddRow();

				// Fill cells in current row
				for (int i = 0; i < m_tableColumnInfos.Count; i++)
				{
					// Get attribute value by column title
					var attrValue = item.AttributeValues.FirstOrDefault(p => p.Name == m_tableColumnInfos[i].Name);
					// Items without a matching attribute leave that cell empty; when names repeat,
					// only the first match is used.
					if (attrValue is not null)
					{
						RenderAttributeToCell(attrValue, row[i], defaultFontSize, tableScaleFactor);
					}
				}
			}

			doc.Info.Title = m_documentTitle;
			// Render to PDF
			RenderPdf(doc);
		}

		/// <summary>
		/// Adds rich text content to a table cell.
		/// </summary>
		/// <param name="cell">Cell to which the rich text content is added.</param>
		/// <param name="value">Richtext content to add to the cell.</param>
		/// <param name="currentFontSize">The current font size, to ensure backward compatibility if the proper font size is not set in the mdddl template.</param>
		/// <param name="scaleFactor">Scale factor for scaling images.</param>
		private void AddRichTextToCell(Cell cell, RichTextSection value, Unit currentFontSize, double scaleFactor)
		{
			foreach (var item in value.Blocks)
			{
				// Each block starts outside any list, hence the default list info.
				RenderBlockToCell(cell, item, value, currentFontSize, scaleFactor, default);
			}
		}

		/// <summary>
		/// Renders a RichTextBlock item to a MigraDoc table cell.
		/// </summary>
		/// <remarks>
		/// This method handles different types of RichTextBlock items and adds the necessary paragraphs and formatting to the cell.
		/// </remarks>
		/// <param name="cell">Cell to which the rich text block is added.</param>
		/// <param name="item">Item to add to the cell.</param>
		/// <param name="parentStyle">Style of the parent element containing this block.</param>
		/// <param name="currentFontSize">The font size of the parent element containing this block.</param>
		/// <param name="scaleFactor">Scale factor for scaling images.</param>
		/// <param name="listParagraphInfo">Current list paragraph info.</param>
		private void RenderBlockToCell(Cell cell, IRichTextBlock item, RichTextBlockStyleDef parentStyle, Unit currentFontSize, double scaleFactor, ListItemParagraphInfo listParagraphInfo)
		{
			switch (item)
			{
				case RichTextParagraph paragraph:
					Paragraph docParagraph = cell.AddParagraph();

					// Inheritance runs before styling so the paragraph picks up parent values; it
					// mutates the source model.
					ProcessBlockStyle(parentStyle, paragraph);
					ProcessInlineStyle(parentStyle, paragraph);
					ApplyStyleToParagraph(docParagraph, paragraph, currentFontSize);
					if (listParagraphInfo.IsListItem)
					{
						docParagraph.Format.ListInfo.ListType = listParagraphInfo.ListType switch
						{
							ERichTextListType.Bullet => ListType.BulletList1,
							ERichTextListType.Numbered => ListType.NumberList1,
							_ => ListType.BulletList1,
						};
						// Only the first paragraph of the first list item starts numbering; later
						// paragraphs continue it, including further blocks in that same first
						// item.
						docParagraph.Format.ListInfo.ContinuePreviousList = !listParagraphInfo.IsFirstItem;
					}

					RenderRichTextContent(docParagraph, paragraph.Contents, paragraph, currentFontSize, scaleFactor, cell);
					break;
				case RichTextList textList:
					ProcessBlockStyle(parentStyle, textList);
					ProcessInlineStyle(parentStyle, textList);
					RenderRichTextList(cell, textList, parentStyle, currentFontSize, scaleFactor);
					break;
				case RichTextSection textSection:
					ProcessBlockStyle(parentStyle, textSection);
					ProcessInlineStyle(parentStyle, textSection);
					// Nested sections reuse the outer list context as none.
					AddRichTextToCell(cell, textSection, currentFontSize, scaleFactor);
					break;
			}
		}

		/// <summary>
		/// Renders a RichTextList item to a MigraDoc table cell.
		/// </summary>
		/// <remarks>
		/// This method processes a <see cref="RichTextList"/> item and adds the necessary paragraphs and formatting to the cell.
		/// </remarks>
		/// <param name="cell">Cell to which the list is added.</param>
		/// <param name="textList">List to add to the cell.</param>
		/// <param name="parentStyle">Style of the parent element containing this list.</param>
		/// <param name="currentFontSize">Font size of the parent element containing this list.</param>
		/// <param name="scaleFactor">Scale factor for scaling images.</param>
		private void RenderRichTextList(Cell cell, RichTextList textList, RichTextBlockStyleDef parentStyle, Unit currentFontSize, double scaleFactor)
		{
			bool firstItem = true;
			foreach (var listItem in textList.Items)
			{
				// Each list item inherits inline styles before its blocks inherit from it in turn.
				ProcessInlineStyle(parentStyle, listItem);
				foreach (var itemBlock in listItem.Blocks)
				{
					RenderBlockToCell(cell, itemBlock, listItem, currentFontSize, scaleFactor, new ListItemParagraphInfo(true, textList.ListType, firstItem));
				}
				// Cleared after all blocks of the first item, not after its first block.
				firstItem = false;
			}
		}

		/// <summary>
		/// Renders the rich text content of a paragraph.
		/// </summary>
		/// <param name="docParagraph">The MigraDoc paragraph to add rich text content to.</param>
		/// <param name="richTextContents">The list of rich text content items.</param>
		/// <param name="parentStyle">Style of the parent element containing this rich text.</param>
		/// <param name="currentFontSize">The font size of the parent element containing this rich text.</param>
		/// <param name="scaleFactor">Scale factor for scaling images.</param>
		/// <param name="cell">Cell containing this rich text.</param>
		private static void RenderRichTextContent(Paragraph docParagraph, IListEx<IRichTextFlowContent> richTextContents, RichTextFlowContentStyleDef parentStyle, Unit currentFontSize, double scaleFactor, Cell cell)
		{
			foreach (IRichTextFlowContent item in richTextContents)
			{
				switch (item)
				{
					case RichTextRun run:
						ProcessInlineStyle(parentStyle, run);
						var formatedText = docParagraph.AddFormattedText(run.Text);

						ApplyStyleToFormatedText(formatedText, run, currentFontSize);
						break;
					case RichTextImage image:
						BitmapImage imageSource = new();
						imageSource.BeginInit();
						// The stream is not disposed; BitmapImage reads it during EndInit.
						imageSource.StreamSource = new MemoryStream(image.Content);
						imageSource.EndInit();

						// Re-encoded as PNG so MigraDoc can embed it whatever the source format.
						var imageBase64 = ImageSourceToBase64(imageSource);

						MigraDocCore.DocumentObjectModel.Shapes.Image docImage = docParagraph.AddImage(ExportImageSource.FromBytes(Convert.FromBase64String(imageBase64)));
						// Width is capped at the column width and shrinks with the table, but
						// never grows; WPF Width is in device-independent units, treated here as
						// points. Example: 800-wide image, 200 pt column, factor 0.6 gives 120 pt.
						docImage.Width = Unit.FromPoint(Math.Min(imageSource.Width, cell.Column.Width.Point)) * (scaleFactor < 1 ? scaleFactor : 1);
						// Height follows the scaled width.
						docImage.LockAspectRatio = true;
						break;
					case RichTextLineBreak:
						docParagraph.AddLineBreak();
						break;
					case RichTextSpan span:
						ProcessInlineStyle(parentStyle, span);
						// Spans recurse with themselves as parent so nested runs inherit span
						// styles.
						RenderRichTextContent(docParagraph, span.Contents, span, currentFontSize, scaleFactor, cell);
						break;
				}
			}
		}

		/// <summary>
		/// Processes the block style of a rich text item.
		/// </summary>
		/// <remarks>
		/// This method takes the parent style and the item style and inherits the style from the parent if necessary.
		/// </remarks>
		/// <param name="parentStyle">Style of the parent element.</param>
		/// <param name="itemStyle">Style of the current item to process.</param>
		private static void ProcessBlockStyle(
			RichTextBlockStyleDef parentStyle,
			RichTextBlockStyleDef itemStyle)
		{
			// Only alignment is inherited at block level.
			if (itemStyle.Alignment is null && parentStyle.Alignment is not null)
			{
				itemStyle.Alignment = parentStyle.Alignment;
			}
		}

		/// <summary>
		/// Processes the inline style of a rich text flow content item.
		/// </summary>
		/// <remarks>
		/// This method takes the parent inline style and the item inline style and inherits the style from the parent if necessary.
		/// </remarks>
		/// <param name="parentFormat">Inline style of the parent element.</param>
		/// <param name="itemFormat">Inline style of the current item to process.</param>
		private static void ProcessInlineStyle(
			RichTextFlowContentStyleDef parentFormat,
			RichTextFlowContentStyleDef itemFormat)
		{
			// Only unset (null) values are filled, so an explicit false on the child wins over the
			// parent.
			itemFormat.Bold ??= parentFormat.Bold;
			itemFormat.Italic ??= parentFormat.Italic;
			itemFormat.Underline ??= parentFormat.Underline;
			itemFormat.FontSizeFactor ??= parentFormat.FontSizeFactor;
			itemFormat.FontFamily ??= parentFormat.FontFamily;
			itemFormat.FlowDirection ??= parentFormat.FlowDirection;
		}

		/// <summary>
		/// Converts a BitmapSource to a Base64 string.
		/// </summary>
		/// <param name="imageSource">The BitmapSource to convert.</param>
		/// <returns>A Base64 string representation of the BitmapSource.</returns>
		private static string ImageSourceToBase64(BitmapImage imageSource)
		{
			// BitmapImage always derives from BitmapSource, so the else branch is never reached.
			if (imageSource is BitmapSource bitmapSource)
			{
				var encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

				using MemoryStream ms = new();
				encoder.Save(ms);
				return Convert.ToBase64String(ms.ToArray());
			}
			else
				throw new ArgumentException("No valid BitmapSource.");
		}

		/// <summary>
		/// Applies the text style from an element to a MigraDoc paragraph.
		/// </summary>
		/// <param name="formatedText">The MigraDoc formatted text to apply the style to.</param>
		/// <param name="style">The text style to apply.</param>
		/// <param name="currentFontSize">The current font size.</param>
		private static void ApplyStyleToFormatedText(
			MigraDocCore.DocumentObjectModel.FormattedText formatedText, 
			RichTextFlowContentStyleDef style, Unit currentFontSize)
		{
			// Null means off; inherited values were already filled in by ProcessInlineStyle.
			formatedText.Bold = style.Bold == true;
			formatedText.Italic = style.Italic == true;
			formatedText.Underline = style.Underline == true ? Underline.Single : Underline.None;

			// Size is relative to the table font. Example: 10 pt and factor 1.5 give 15 pt.
			formatedText.Size = (Unit)Math.Round(currentFontSize.Point * (style.FontSizeFactor ?? 1d), 2);
			if (style.FontFamily is not null)
			{
				formatedText.Font.Name = style.FontFamily;
			}
		}

		/// <summary>
		/// Applies the text style from an element to a MigraDoc paragraph.
		/// </summary>
		/// <param name="paragraph">The MigraDoc paragraph to apply the style to.</param>
		/// <param name="style">The text style to apply.</param>
		/// <param name="currentFontSize">The current font size.</param>
		private static void ApplyStyleToParagraph(
			Paragraph paragraph,
			RichTextBlockStyleDef style,
			Unit currentFontSize)
		{
			// Without an alignment the template or table default stays in effect.
			if (style.Alignment is not null)
			{
				paragraph.Format.Alignment = style.Alignment switch
				{
					ERichTextAlignment.Left => ParagraphAlignment.Left,
					ERichTextAlignment.Center => ParagraphAlignment.Center,
					ERichTextAlignment.Right => ParagraphAlignment.Right,
					ERichTextAlignment.Justify => ParagraphAlignment.Justify,
					_ => ParagraphAlignment.Left,
				};
			}

			paragraph.Format.Font.Bold = style.Bold == true;
			paragraph.Format.Font.Italic = style.Italic == true;
			paragraph.Format.Font.Underline = style.Underline == true ? Underline.Single : Underline.None;

			// Same relative sizing as for runs, set at paragraph level.
			paragraph.Format.Font.Size = (Unit)Math.Round(currentFontSize.Point * (style.FontSizeFactor ?? 1d), 2);
			if (style.FontFamily is not null)
			{
				paragraph.Format.Font.Name = style.FontFamily;
			}
		}

		/// <summary>
		/// Adds a paragraph with text to a table cell.
		/// </summary>
		/// <param name="cell">The table cell to which the paragraph is added.</param>
		/// <param name="text">Text to add to the paragraph.</param>
		private static void AddTextParagraphToCell(Cell cell, string text)
		{
			cell.AddParagraph(text);
		}

		/// <summary>
		/// Renders the MigraDoc document to PDF and stores the resulting document.
		/// </summary>
		/// <param name="documentBase">MigraDoc document to render.</param>
		private void RenderPdf(Document documentBase)
		{
			// Process-wide setting; it affects every PDFsharp rendering in the application.
			GlobalFontSettings.FontResolver = ExportFontResolver.Instance;

			PdfDocumentRenderer renderer = new(true)
			{
				Document = documentBase,
			};
			// Rendered once here so layout failures surface during construction; the PDF itself is
			// discarded.
			renderer.RenderDocument();

			// Store the rendered document for later saving
			m_document = documentBase.Clone();
		}

		/// <summary>
		/// Retrieves the resource stream for the specified templateName.
		/// </summary>
		/// <param name="templateName">The name of the resource template. Default is "PelteRa.Export.Resources.DefaultTemplate.mdddl".</param>
		/// <returns>The resource stream for the specified template name, or null if the manifest resource stream is not found.</returns>
		private static Stream? GetResourceTemplateStream(string templateName = Constants.DEFAULT_TEMPLATE_RESOURCE)
		{
			// Looks only in the assembly that defines this class.
			return System.Reflection.Assembly.GetAssembly(typeof(StructuredDocumentExportManager))
							?.GetManifestResourceStream(templateName);
		}
	}
}
