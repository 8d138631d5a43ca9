using System;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;

namespace PelteRa.Export
{
	public partial class StructuredDocumentExportManager
	{
		/// <summary>
		/// Renders one attribute value into its table cell.
		/// </summary>
		/// <remarks>
		/// Rich text keeps its formatting, dates use the export's date format and other values their
		/// text; an unset date and a computed value, which stores nothing, leave the cell empty.
		/// </remarks>
		/// <param name="value">The attribute value to render.</param>
		/// <param name="cell">The table cell to render to.</param>
		/// <param name="currentFontSize">The table's font size.</param>
		/// <param name="scaleFactor">Scale factor for scaling images.</param>
		private void RenderAttributeToCell(IAttributeValue value, Cell cell, Unit currentFontSize, double scaleFactor)
		{
			switch (value)
			{
				case IRichTextAttributeValue richText:
					AddRichTextToCell(cell, richText.Value, currentFontSize, scaleFactor);
					break;
				case IDateTimeAttributeValue dateTime when DateTimeAttributeFormat.IsSet(dateTime.Value):
					AddTextParagraphToCell(cell, dateTime.Value.ToString(m_dateTimeFormat));
					break;
				case IPlainTextAttributeValue plainText:
					AddTextParagraphToCell(cell, plainText.Value);
					break;
				case IIntegerAttributeValue integer:
					AddTextParagraphToCell(cell, integer.Value.ToString());
					break;
				case IRealAttributeValue real:
					AddTextParagraphToCell(cell, real.Value.ToString());
					break;
				case IBooleanAttributeValue boolean:
					AddTextParagraphToCell(cell, boolean.Value.ToString());
					break;
				case ISelectionAttributeValue selection:
					AddTextParagraphToCell(cell, String.Join(", ", selection.Value.SelectedChoices.Select(c => c.Name)));
					break;
			}
		}
	}
}
