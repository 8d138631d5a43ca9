/*
 * Turns a TraceabilityReport into the items of one project structured document. Generate first
 * finds the "Traceability" StructuredDocument file anywhere in the project tree, or creates it. It
 * then makes sure the Coverage and Trace item types carry the columns it writes, and replaces
 * every tabular view with a summary view and a detail view. Next it deletes all items and writes
 * new ones pair by pair, then fits column widths and saves. Each value is written only where the
 * item has an attribute value of that name and of the matching kind, so absent or differently
 * typed columns are skipped without error.
 */
using System;
using System.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;

namespace PelteRa.Models.Components.StructuredDocuments
{
	/// <summary>
	/// Writes a TraceabilityReport into a "Traceability" structured document of the
	/// project, replacing any previously generated content.
	/// </summary>
	public static class TraceabilityStrDocBuilder
	{
		public const string DEFAULT_FILE_NAME = "Traceability";

		/// <summary>
		/// Creates or refreshes the document, saves it and returns it.
		/// </summary>
		public static IStructuredDocument Generate(IProject project, TraceabilityReport report)
		{
			// The first match of a depth-first search is reused, and CreateFile runs only when
			// there is none, so repeated runs overwrite the same file instead of adding new ones.
			IFile file = FindExistingFile(project) ?? project.CreateFile(DEFAULT_FILE_NAME, IFile.EFileType.StructuredDocument);
			// The pattern both tests and binds. A file whose Document is not an
			// IStructuredDocument throws here, before any type, view or item has been changed.
			if (file.Document is not IStructuredDocument document)
			{
				throw new InvalidOperationException(
					$"'{file.Name}' exists but is not a loadable structured document.");
			}

			// Both types are resolved before any item is created, because every new item is built
			// from one of them. Healing adds file columns to types that lack them.
			var coverageType = GetOrCreateCoverageType(document);
			var traceType = GetOrCreateTraceType(document);
			RebuildViews(document);

			// The item list is copied first so that RemoveItem does not alter the collection being
			// enumerated.
			foreach (var item in document.Items.ToList())
			{
				document.RemoveItem(item);
			}

			// Each pair produces, in order: a forward coverage line, one Trace item per forward
			// row, and a backward coverage line. Backward rows get no Trace items. Example: 3
			// forward rows (2 covered) and 4 backward rows (4 covered) give Coverage(3, 2), three
			// Trace items, then Coverage(4, 4) with " (backward)" added to the relation.
			foreach (var pair in report.Pairs)
			{
				string sourceDocument = TraceabilityPair.DocPath(pair.SourceDocument);
				string targetDocument = TraceabilityPair.DocPath(pair.TargetDocument);

				// A null pair name is stored as an empty string on coverage lines.
				AddCoverageItem(document, coverageType, pair.Name ?? "", pair.RelationType,
					sourceDocument, targetDocument, pair.ForwardRows.Count, pair.ForwardCovered);

				foreach (var row in pair.ForwardRows)
				{
					AddTraceItem(document, traceType, pair.Name, sourceDocument, targetDocument, row);
				}

				// Backward direction gets its own coverage line.
				AddCoverageItem(document, coverageType, pair.Name ?? "", pair.RelationType + " (backward)",
					sourceDocument, targetDocument, pair.BackwardRows.Count, pair.BackwardCovered);
			}

			// Every pair adds at least two items, so the document is empty only when the report
			// has no pairs. A placeholder row with 0 sources and 0 covered is written instead.
			if (document.Items.Count == 0)
			{
				AddCoverageItem(document, coverageType, "(no inter-document links in the project)", "—", string.Empty, string.Empty, 0, 0);
			}

			// Fitting runs after all items exist, so widths reflect the final content.
			TabularColumnFitter.FitToContent(document);

			document.Save();
			return document;
		}

		/// <summary>
		/// Visits items in order. Each item is first tested as a matching file, then searched
		/// recursively if it is a container. The first hit is returned, and null means no match in
		/// the whole subtree. Names match ignoring case and an optional ".strdoc" ending, so
		/// "traceability.STRDOC" is found.
		/// </summary>
		private static IFile? FindExistingFile(IProjectItemContainer container)
		{
			foreach (IProjectItem item in container.Items)
			{
				if (item is IFile file)
				{
					if (file.FileType == IFile.EFileType.StructuredDocument &&
						string.Equals(TrimExtension(file.Name), DEFAULT_FILE_NAME, StringComparison.OrdinalIgnoreCase))
					{
						return file;
					}
				}
				if (item is IProjectItemContainer subContainer)
				{
					if (FindExistingFile(subContainer) is IFile found)
					{
						return found;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// ^7 removes exactly the seven characters of ".strdoc", so "Traceability.strdoc" becomes
		/// "Traceability".
		/// </summary>
		private static string TrimExtension(string name) =>
			name.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase) ? name[..^7] : name;

		private const string COVERAGE_TYPE = "Coverage";
		private const string TRACE_TYPE = "Trace";

		/// <summary>
		/// These names tie together the schema, the attribute lookups in the setters and the view
		/// columns. Views refer to columns only by name, with no definition id. When a view is
		/// saved, only columns whose name is among the existing attribute names are written, so
		/// renaming one constant in one place drops that column from the saved views.
		/// </summary>
		private const string PAIR_ATTR = "Pair";
		private const string RELATION_ATTR = "Relation";
		private const string SOURCE_FILE_ATTR = "Source file";
		private const string TARGET_FILE_ATTR = "Target file";
		private const string SOURCES_ATTR = "Sources";
		private const string COVERED_ATTR = "Covered";
		private const string GAPS_ATTR = "Gaps";
		private const string COVERAGE_ATTR = "Coverage (%)";
		private const string SOURCE_ATTR = "Source";
		private const string SOURCE_TEXT_ATTR = "Source text";
		private const string TRACED_TO_ATTR = "Traced to";
		private const string STATUS_ATTR = "Status";
		/// <summary>
		/// Shares its text with COVERED_ATTR but has a separate role: it is a selection choice
		/// name, not a column name.
		/// </summary>
		private const string STATUS_COVERED = "Covered";
		private const string STATUS_UNCOVERED = "UNCOVERED";

		/// <summary>
		/// An existing type is reused, and only its two file columns are healed; other missing
		/// columns are not recreated, and their values are then skipped. Gaps and Coverage (%) are
		/// computed from Sources and Covered: 4 sources and 3 covered give 4 - 3 = 1 gap and 100 *
		/// 3 / 4 = 75.
		/// </summary>
		private static IStructuredDocumentItemType GetOrCreateCoverageType(IStructuredDocument document)
		{
			var existing = document.Configuration.ItemTypes.FirstOrDefault(t => t.Name == COVERAGE_TYPE);
			if (existing != null)
			{
				// Add the file columns as PlainText if they are missing
				HealPlainText(existing, SOURCE_FILE_ATTR);
				HealPlainText(existing, TARGET_FILE_ATTR);
				return existing;
			}
			return StructuredDocumentSchemaBuilder.AddItemType(document, COVERAGE_TYPE,
				new StructuredDocumentSchemaBuilder.AttributeSpec(PAIR_ATTR, EAttributeDataType.PlainText, null, 120),
				new StructuredDocumentSchemaBuilder.AttributeSpec(RELATION_ATTR, EAttributeDataType.PlainText, null, 60),
				new StructuredDocumentSchemaBuilder.AttributeSpec(SOURCE_FILE_ATTR, EAttributeDataType.PlainText, null, 250),
				new StructuredDocumentSchemaBuilder.AttributeSpec(TARGET_FILE_ATTR, EAttributeDataType.PlainText, null, 250),
				new StructuredDocumentSchemaBuilder.AttributeSpec(SOURCES_ATTR, EAttributeDataType.Integer),
				new StructuredDocumentSchemaBuilder.AttributeSpec(COVERED_ATTR, EAttributeDataType.Integer),
				new StructuredDocumentSchemaBuilder.AttributeSpec(GAPS_ATTR, EAttributeDataType.Computed, null, null, false, "[Sources] - [Covered]"),
				new StructuredDocumentSchemaBuilder.AttributeSpec(COVERAGE_ATTR, EAttributeDataType.Computed, null, null, false, "100 * [Covered] / [Sources]"));
		}

		/// <summary>
		/// Same reuse rule as the coverage type. Here Pair and the two file columns are the ones
		/// healed.
		/// </summary>
		private static IStructuredDocumentItemType GetOrCreateTraceType(IStructuredDocument document)
		{
			var existing = document.Configuration.ItemTypes.FirstOrDefault(t => t.Name == TRACE_TYPE);
			if (existing != null)
			{
				HealPlainText(existing, PAIR_ATTR);
				HealPlainText(existing, SOURCE_FILE_ATTR);
				HealPlainText(existing, TARGET_FILE_ATTR);
				return existing;
			}
			return StructuredDocumentSchemaBuilder.AddItemType(document, TRACE_TYPE,
				new StructuredDocumentSchemaBuilder.AttributeSpec(PAIR_ATTR, EAttributeDataType.PlainText, null, 120),
				new StructuredDocumentSchemaBuilder.AttributeSpec(SOURCE_FILE_ATTR, EAttributeDataType.PlainText, null, 250),
				new StructuredDocumentSchemaBuilder.AttributeSpec(TARGET_FILE_ATTR, EAttributeDataType.PlainText, null, 250),
				new StructuredDocumentSchemaBuilder.AttributeSpec(SOURCE_ATTR, EAttributeDataType.PlainText, null, 60),
				new StructuredDocumentSchemaBuilder.AttributeSpec(SOURCE_TEXT_ATTR, EAttributeDataType.PlainText, null, 250),
				new StructuredDocumentSchemaBuilder.AttributeSpec(TRACED_TO_ATTR, EAttributeDataType.PlainText, null, 250),
				new StructuredDocumentSchemaBuilder.AttributeSpec(STATUS_ATTR, EAttributeDataType.Selection, new[] { STATUS_COVERED, STATUS_UNCOVERED }));
		}

		/// <summary>
		/// Adds a PlainText definition only when no definition of that name exists. An existing
		/// definition of another datatype is kept, and SetPlainText then fails its type test and
		/// writes nothing there.
		/// </summary>
		private static void HealPlainText(IStructuredDocumentItemType type, string attributeName)
		{
			if (type.GetAttributeDefinition(attributeName) == null)
			{
				type.AddAttributeDefinition(type.CreateAttributeDefinition(attributeName, EAttributeDataType.PlainText));
			}
		}

		/// <summary>
		/// Replaces the views with two table views: one coverage summary view (the default)
		/// and one detail view with the per-row trace analysis.
		/// </summary>
		private static void RebuildViews(IStructuredDocument document)
		{
			// Every existing view, including any a user added, is removed on each run; the list is
			// copied so removal is safe during the loop.
			var config = document.Configuration;
			foreach (var view in config.TabularViewConfigurations.ToList())
			{
				config.RemoveTabularViewConfiguration(view);
			}

			var summaryView = config.CreateTabularViewConfiguration("Coverage summary");
			summaryView.AddAttributeConfiguration(summaryView.CreateAttributeConfiguration(PAIR_ATTR, 260));
			summaryView.AddAttributeConfiguration(summaryView.CreateAttributeConfiguration(RELATION_ATTR, 140));
			summaryView.AddAttributeConfiguration(summaryView.CreateAttributeConfiguration(SOURCE_FILE_ATTR, 200));
			summaryView.AddAttributeConfiguration(summaryView.CreateAttributeConfiguration(TARGET_FILE_ATTR, 200));
			summaryView.AddAttributeConfiguration(summaryView.CreateAttributeConfiguration(SOURCES_ATTR, 70));
			summaryView.AddAttributeConfiguration(summaryView.CreateAttributeConfiguration(COVERED_ATTR, 70));
			summaryView.AddAttributeConfiguration(summaryView.CreateAttributeConfiguration(GAPS_ATTR, 70));
			summaryView.AddAttributeConfiguration(summaryView.CreateAttributeConfiguration(COVERAGE_ATTR, 90));
			// Only the summary view is flagged as default; the detail view keeps the default
			// false.
			summaryView.IsDefault = true;
			config.AddTabularViewConfiguration(summaryView);

			var detailView = config.CreateTabularViewConfiguration("Trace detail");
			detailView.AddAttributeConfiguration(detailView.CreateAttributeConfiguration(PAIR_ATTR, 220));
			detailView.AddAttributeConfiguration(detailView.CreateAttributeConfiguration(SOURCE_FILE_ATTR, 200));
			detailView.AddAttributeConfiguration(detailView.CreateAttributeConfiguration(TARGET_FILE_ATTR, 200));
			detailView.AddAttributeConfiguration(detailView.CreateAttributeConfiguration(SOURCE_ATTR, 110));
			detailView.AddAttributeConfiguration(detailView.CreateAttributeConfiguration(SOURCE_TEXT_ATTR, 300));
			detailView.AddAttributeConfiguration(detailView.CreateAttributeConfiguration(TRACED_TO_ATTR, 220));
			detailView.AddAttributeConfiguration(detailView.CreateAttributeConfiguration(STATUS_ATTR, 100));
			config.AddTabularViewConfiguration(detailView);
		}

		/// <summary>
		/// Gaps and Coverage (%) are not set here, because they are computed from Sources and
		/// Covered.
		/// </summary>
		private static void AddCoverageItem(IStructuredDocument document, IStructuredDocumentItemType type,
			string pairName, string relation, string sourceFile, string targetFile, int sources, int covered)
		{
			var item = NewItem(document, type);
			SetPlainText(item, PAIR_ATTR, pairName);
			SetPlainText(item, RELATION_ATTR, relation);
			SetPlainText(item, SOURCE_FILE_ATTR, sourceFile);
			SetPlainText(item, TARGET_FILE_ATTR, targetFile);
			SetInteger(item, SOURCES_ATTR, sources);
			SetInteger(item, COVERED_ATTR, covered);
		}

		private static void AddTraceItem(IStructuredDocument document, IStructuredDocumentItemType type,
			string pairName, string sourceFile, string targetFile, TraceabilityRow row)
		{
			var item = NewItem(document, type);
			SetPlainText(item, PAIR_ATTR, pairName);
			SetPlainText(item, SOURCE_FILE_ATTR, sourceFile);
			SetPlainText(item, TARGET_FILE_ATTR, targetFile);
			// The truncation limits (60 for Source, 250 for the text columns) are the same numbers
			// given to those columns in the Trace schema.
			SetPlainText(item, SOURCE_ATTR, Truncate(row.Id, 60));
			SetPlainText(item, SOURCE_TEXT_ATTR, Truncate(row.Text, 250));
			// Linked ids are joined with a comma and space, e.g. ["R1", "R2"] becomes "R1, R2",
			// and the result is truncated to 250 characters.
			SetPlainText(item, TRACED_TO_ATTR, Truncate(string.Join(", ", row.LinkedIds), 250));
			SetSelection(item, STATUS_ATTR, row.Covered ? STATUS_COVERED : STATUS_UNCOVERED);
		}

		private static IStructuredDocumentItem NewItem(IStructuredDocument document, IStructuredDocumentItemType type)
		{
			// The item is added to the document before the setters run, so its attribute values
			// are filled in after insertion.
			var item = document.CreateItem(type);
			document.AddItem(item);
			return item;
		}

		/// <summary>
		/// Uses the first attribute value with exactly this name. Nothing happens when no value has
		/// the name or when the value is not plain text; SetInteger follows the same rule.
		/// </summary>
		private static void SetPlainText(IStructuredDocumentItem item, string name, string value)
		{
			if (item.AttributeValues.FirstOrDefault(av => av.Name == name) is IPlainTextAttributeValue av)
			{
				av.Value = value;
			}
		}

		private static void SetInteger(IStructuredDocumentItem item, string name, int value)
		{
			if (item.AttributeValues.FirstOrDefault(av => av.Name == name) is IIntegerAttributeValue av)
			{
				av.Value = value;
			}
		}

		/// <summary>
		/// The choice is matched by an exact, case-sensitive name among the definition's available
		/// choices, and the new value is built through the definition's CreateValue. An unknown
		/// choice name leaves the value unchanged.
		/// </summary>
		private static void SetSelection(IStructuredDocumentItem item, string name, string choiceName)
		{
			if (item.AttributeValues.FirstOrDefault(av => av.Name == name) is ISelectionAttributeValue av)
			{
				ISelectionChoice? choice = av.Definition.DatatypeConfig.AvailableChoices.FirstOrDefault(c =>
					string.Equals(c.Name, choiceName, StringComparison.Ordinal));
				if (choice != null)
				{
					av.Value = av.Definition.CreateValue(choice);
				}
			}
		}

		/// <summary>
		/// Keeps maxLength - 1 characters and appends "…", so the result is exactly maxLength long.
		/// Example: a 300-character text with limit 250 becomes 249 characters plus "…".
		/// </summary>
		private static string Truncate(string text, int maxLength) =>
			text.Length <= maxLength ? text : text[..(maxLength - 1)] + "…";
	}
}
