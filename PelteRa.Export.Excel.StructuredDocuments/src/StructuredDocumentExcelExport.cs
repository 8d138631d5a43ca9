/*
 * Turns export configurations into an xlsx workbook, one sheet each, returned as bytes or saved to
 * a path. Column definitions give each sheet's header and widths. Every exported item becomes a
 * row whose cells are found by column name among its attribute values and converted by ValueMapper
 * before TypedXlsxWriter writes the sheets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteRa.Export.Excel.StructuredDocuments.Helpers;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Export.Excel.StructuredDocuments;

public static class StructuredDocumentExcelExport
{
	public static void SaveAs(string path, StructuredDocumentExportConfiguration configuration)
	{
		var bytes = ToBytes(configuration);
		// The workbook is written to a side file and only then moved over the target, replacing
		// any existing file.
		var tempPath = path + ".tmp";
		File.WriteAllBytes(tempPath, bytes);
		File.Move(tempPath, path, overwrite: true);
	}

	public static void SaveAs(string path, IReadOnlyList<StructuredDocumentExportConfiguration> configurations)
	{
		var bytes = ToBytes(configurations);
		var tempPath = path + ".tmp";
		File.WriteAllBytes(tempPath, bytes);
		File.Move(tempPath, path, overwrite: true);
	}

	public static byte[] ToBytes(StructuredDocumentExportConfiguration configuration)
		=> ToBytes([configuration]);

	public static byte[] ToBytes(IReadOnlyList<StructuredDocumentExportConfiguration> configurations)
	{
		using var ms = new MemoryStream();
		TypedXlsxWriter.Write(ms,
							  [ .. configurations.Select(BuildSheet) ]);
		return ms.ToArray();
	}

	private static XlsxSheetContent BuildSheet(StructuredDocumentExportConfiguration configuration)
	{
		var columns = configuration.Columns.ToList();
		var columnNames = columns.Select(c => c.Name).ToList();
		var columnWidths = columns
			.Select(c => TypedXlsxWriter.ColumnWidthFromDip(c.Width / AttributesExportConfiguration.DIP_TO_POINT))
			.ToList();

		var items = configuration.ExportedItems;
		var gridRows = new List<IReadOnlyList<XlsxValue>>(items.Count);
		foreach (var item in items)
		{
			// Keys are matched without regard to case; when two attribute values have names that
			// differ only in case, the one whose name matches the column exactly is used.
			var valuesByName = item.AttributeValues
								   .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
								   .ToDictionary(g => g.Key, g => g.ToList(),
												 StringComparer.OrdinalIgnoreCase);
			var cells = new List<XlsxValue>(columns.Count);
			foreach (var column in columns)
			{
				cells.Add(valuesByName.TryGetValue(column.Name, out var values)
							  ? ValueMapper.Map(values.Find(v => v.Name == column.Name) ?? values[0],
												item)
							  : XlsxValue.Empty);
			}

			gridRows.Add(cells);
		}

		return new XlsxSheetContent(configuration.SheetName,
									columnNames,
									gridRows,
									columnWidths);
	}
}
