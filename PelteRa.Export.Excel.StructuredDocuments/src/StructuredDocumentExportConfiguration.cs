/*
 * Holds what one worksheet exports: a source document, its columns, a sheet name and an optional
 * item list.
 */
using System.Collections.Generic;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Export.Excel.StructuredDocuments;

public sealed record StructuredDocumentExportConfiguration(IStructuredDocument Document,
														   IReadOnlyList<IAttributesExportConfiguration> Columns,
														   string SheetName,
														   IReadOnlyList<IStructuredDocumentItem>? Items = null)
{
	/// <summary>
	/// A supplied list, even an empty one, replaces the document's items.
	/// </summary>
	public IReadOnlyList<IStructuredDocumentItem> ExportedItems => Items ?? Document.Items;
}
