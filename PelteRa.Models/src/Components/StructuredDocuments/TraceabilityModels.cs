using PelteRa.Models.Common;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Models.Components.StructuredDocuments;

/// <summary>
/// A parsed document pair with bidirectional coverage.
/// </summary>
public sealed class TraceabilityPair
{
	public IStructuredDocument SourceDocument { get; init; } = null!;

	public IStructuredDocument TargetDocument { get; init; } = null!;

	public string RelationType { get; init; } = string.Empty;

	public string Name => DocName(SourceDocument) + " → " + DocName(TargetDocument);

	/// <summary>
	/// Source items, each annotated with their links into the target.
	/// </summary>
	public IReadOnlyList<TraceabilityRow> ForwardRows { get; init; } = Array.Empty<TraceabilityRow>();

	/// <summary>
	/// Target items, each annotated with their links into the source.
	/// </summary>
	public IReadOnlyList<TraceabilityRow> BackwardRows { get; init; } = Array.Empty<TraceabilityRow>();

	public int ForwardCovered => ForwardRows.Count(r => r.Covered);

	public int BackwardCovered => BackwardRows.Count(r => r.Covered);

	public static string DocName(IStructuredDocument document)
	{
		string name = document.File.Name;
		// Only a trailing ".strdoc" extension is removed, matched without regard to case.
		return name.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase)
				? name[..^".strdoc".Length]
				: name;
	}

	public static string DocPath(IStructuredDocument document) =>
		document.File.ProjectRelativePath.Replace('\\', '/');
}

/// <summary>
/// A document item with no relation of any kind, in either direction.
/// </summary>
public sealed record TraceabilityOrphanItem(IStructuredDocument Document, IStructuredDocumentItem Item);

/// <summary>
/// The compiled traceability picture across the loaded documents.
/// </summary>
public sealed class TraceabilityReport
{
	public IReadOnlyList<TraceabilityPair> Pairs { get; init; } = Array.Empty<TraceabilityPair>();

	public IReadOnlyList<TraceabilityOrphanItem> Orphans { get; init; } = Array.Empty<TraceabilityOrphanItem>();

	public int TotalItems { get; init; }

	/// <summary>
	/// Linked means any relation at all, not just one counted in a pair.
	/// </summary>
	public int LinkedItems => TotalItems - Orphans.Count;

	/// <summary>
	/// With no items the report shows 100 percent rather than dividing by zero. For example, 7
	/// linked out of 9 gives 77.8, rounded to 78.
	/// </summary>
	public int CoveragePercent => TotalItems == 0 ? 100 : (int)Math.Round(100.0 * LinkedItems / TotalItems);
}

/// <summary>
/// Compiles traceability coverage across a set of loaded structured documents.
/// A link counts when a source item declares an outgoing relation to a target item
/// in another loaded document. Coverage is computed per directed document pair and
/// relation type, so one pairing does not mask another.
/// </summary>
public static class TraceabilityAnalyzer
{
	public static TraceabilityReport Analyze(IEnumerable<IStructuredDocument> documents)
	{
		// The input is copied once so it is enumerated only once and can be searched with
		// Contains.
		List<IStructuredDocument> docs = documents.ToList();

		// (source, target, relationType) -> source item -> target items.
		Dictionary<(IStructuredDocument, IStructuredDocument, string), Dictionary<IStructuredDocumentItem, List<IStructuredDocumentItem>>> links =
				new();

		foreach (IStructuredDocument source in docs)
		{
			foreach (IStructuredDocumentItem sourceItem in source.Items)
			{
				foreach (IStructuredDocumentItemRelation relation in sourceItem.OutgoingRelations)
				{
					if (relation.Target is not IStructuredDocumentItem targetItem)
						continue;

					// Resolved target item -> the structured document it lives in.
					if (targetItem.IdContext is not IStructuredDocument target)
						continue;

					// Links within one document, and links into documents outside the given set,
					// are skipped so each pair joins two distinct loaded documents.
					if (ReferenceEquals(target, source) || !docs.Contains(target))
						continue;

					// Relation types without a name are grouped under "Default".
					string relationType = (relation.Type as INamedObjectRO)?.Name ?? "Default";
					var key = (source, target, relationType);

					if (!links.TryGetValue(key, out Dictionary<IStructuredDocumentItem, List<IStructuredDocumentItem>>? byItem))
					{
						links[key] = byItem = new Dictionary<IStructuredDocumentItem, List<IStructuredDocumentItem>>();
					}

					if (!byItem.TryGetValue(sourceItem, out List<IStructuredDocumentItem>? targets))
					{
						byItem[sourceItem] = targets = new List<IStructuredDocumentItem>();
					}

					// A source item that links to the same target twice gets the target listed
					// twice; nothing removes duplicates.
					targets.Add(targetItem);
				}
			}
		}

		var pairs = new List<TraceabilityPair>();

		// Pairs are ordered by source name, then target name, ignoring case; pairs sharing both
		// names keep dictionary order, which is not guaranteed across relation types.
		foreach (KeyValuePair<(IStructuredDocument Source, IStructuredDocument Target, string Type), Dictionary<IStructuredDocumentItem, List<IStructuredDocumentItem>>> entry in
			links.OrderBy(g => TraceabilityPair.DocName(g.Key.Item1), StringComparer.OrdinalIgnoreCase)
			      .ThenBy(g => TraceabilityPair.DocName(g.Key.Item2), StringComparer.OrdinalIgnoreCase))
		{
			(IStructuredDocument source, IStructuredDocument target, string relationType) = entry.Key;
			Dictionary<IStructuredDocumentItem, List<IStructuredDocumentItem>> byItem = entry.Value;

			// Backwards direction: invert the forward map.
			var byTarget = new Dictionary<IStructuredDocumentItem, List<IStructuredDocumentItem>>();

			// Inverting gives each target item its linking source items, so backward coverage for
			// this relation type and direction is read off the same links.
			foreach ((IStructuredDocumentItem sourceItem, List<IStructuredDocumentItem> targetItems) in byItem)
			{
				foreach (IStructuredDocumentItem targetItem in targetItems)
				{
					if (!byTarget.TryGetValue(targetItem, out List<IStructuredDocumentItem>? sources))
					{
						byTarget[targetItem] = sources = new List<IStructuredDocumentItem>();
					}

					sources.Add(sourceItem);
				}
			}

			pairs.Add(new TraceabilityPair
			{
					SourceDocument = source,
					TargetDocument = target,
					RelationType = relationType,
					ForwardRows = BuildRows(source, byItem),
					BackwardRows = BuildRows(target, byTarget),
			});
		}

		// Orphans: items with no relation of any kind in either direction.
		var orphans = new List<TraceabilityOrphanItem>();
		int totalItems = 0;

		foreach (IStructuredDocument document in docs)
		{
			foreach (IStructuredDocumentItem item in document.Items)
			{
				totalItems++;

				// An item counts as orphaned only when it has no relation at all, including links
				// to itself, to its own document or to documents outside the set, so an item can
				// be linked here yet appear in no pair.
				if (item.OutgoingRelations.Count == 0 && item.IncomingRelations.Count == 0)
				{
					orphans.Add(new TraceabilityOrphanItem(document, item));
				}
			}
		}

		return new TraceabilityReport
		{
				Pairs = pairs,
				Orphans = orphans,
				TotalItems = totalItems,
		};
	}

	/// <summary>
	/// First non-empty plain-text value of the item, used as its displayed requirement ID.
	/// </summary>
	public static string GetItemId(IStructuredDocumentItem item)
	{
		foreach (IAttributeValue value in item.AttributeValues)
		{
			// Returns the first trimmed plain-text value that is not blank, in attribute order;
			// whitespace-only values are skipped.
			if (value is IPlainTextAttributeValue plainText && plainText.Value.Trim().Length > 0)
				return plainText.Value.Trim();
		}

		return "(no id)";
	}

	public static string GetItemText(IStructuredDocumentItem item, int maxLength = 120)
	{
		foreach (IAttributeValue value in item.AttributeValues)
		{
			if (value is IRichTextAttributeValue richText)
			{
				string text = RichTextPlainText.GetText(richText.Value).Replace('\n', ' ');

				if (text.Length > 0)
				{
					// Text longer than maxLength is cut to maxLength - 1 characters plus an
					// ellipsis. For example, with 120, a 200-character text becomes 119 characters
					// plus "…", 120 in all.
					return text.Length <= maxLength ? text : text[..(maxLength - 1)] + "…";
				}
			}
		}

		return string.Empty;
	}

	/// <summary>
	/// Rows are limited to items whose type appears among the linked items, so unrelated item types
	/// (headings, notes) are left out, while unlinked items of a linked type stay in as uncovered
	/// rows.
	/// </summary>
	private static IReadOnlyList<TraceabilityRow> BuildRows(
			IStructuredDocument document,
			Dictionary<IStructuredDocumentItem, List<IStructuredDocumentItem>> linkedByItem)
	{
		var linkedTypes = new HashSet<IStructuredDocumentItemType>(
				linkedByItem.Keys.Select(i => i.Type));
		var rows = new List<TraceabilityRow>();

		foreach (IStructuredDocumentItem item in document.Items)
		{
			if (!linkedTypes.Contains(item.Type))
				continue;

			IReadOnlyList<IStructuredDocumentItem> linkedItems =
					linkedByItem.TryGetValue(item, out List<IStructuredDocumentItem>? list)
							? list
							: Array.Empty<IStructuredDocumentItem>();

			rows.Add(new TraceabilityRow
			{
					Item = item,
					Id = GetItemId(item),
					Text = GetItemText(item),
					LinkedItems = linkedItems,
					LinkedIds = linkedItems.Select(GetItemId).ToList(),
			});
		}

		return rows;
	}
}
