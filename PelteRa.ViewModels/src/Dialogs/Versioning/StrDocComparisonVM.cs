/*
 * Turns the difference between two structured-document XML texts into read-only view models.
 * StrDocComparisonVM runs StrDocDiff.Compare once in its constructor, wraps each item change, and
 * each item wraps its attribute changes. Everything is fixed at construction except WordDiff,
 * which recomputes a word-level diff of Before and After on every read.
 */
using System.Collections.Generic;
using System.Linq;
using PelteRa.Assessment.Core.StructuredDocuments;


namespace PelteRa.ViewModels.Dialogs.Versioning
{
    /// <summary>
    /// A two-column comparison of a specification document: passive, readable,
    /// and deliberately free of switches or filters.
    /// </summary>
    public sealed class StrDocComparisonVM
	{
		public string Summary { get; }
		public IReadOnlyList<StrDocItemChangeVM> Changes { get; }
		public bool HasChanges => Changes.Count > 0;

		public StrDocComparisonVM(string baseXml, string revisedXml)
		{
			StrDocDelta delta = StrDocDiff.Compare(baseXml, revisedXml);

			Summary = delta.Summary();
			// Copied into a list, so Changes and HasChanges do not re-run the projection on each
			// read.
			Changes = delta.Changes.Select(c => new StrDocItemChangeVM(c)).ToList();
		}
    }

	public sealed class StrDocItemChangeVM
	{
		public string ItemId { get; }
		public string ItemType { get; }
		public StrDocChangeKind Kind { get; }
		/// <summary>
		/// The enum member's name, shown as is.
		/// </summary>
		public string KindLabel => Kind.ToString();
		public IReadOnlyList<StrDocAttributeChangeVM> Attributes { get; }

		public StrDocItemChangeVM(StrDocItemChange c)
		{
			ItemId = c.ItemId;
			ItemType = c.ItemType;
			Kind = c.Kind;
			Attributes = c.AttributeChanges.Select(a => new StrDocAttributeChangeVM(a)).ToList();
		}
	}

	public sealed class StrDocAttributeChangeVM
	{
		public string Name { get; }
		public string Before { get; }
		public string After { get; }

		/// <summary>
		/// Not cached, so a view that reads it repeatedly repeats the diff each time.
		/// </summary>
		public IReadOnlyList<DiffSegment> WordDiff => TextDiff.Words(Before, After);

		public StrDocAttributeChangeVM(StrDocAttributeChange a)
		{
			Name = a.Name;
			Before = a.Before;
			After = a.After;
		}
	}
}
