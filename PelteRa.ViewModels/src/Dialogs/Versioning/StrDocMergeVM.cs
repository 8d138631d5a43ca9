using PelteRa.Assessment.Core.StructuredDocuments;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;
using PelteRa.ViewModels.Services.Versioning;

namespace PelteRa.ViewModels.Dialogs.Versioning
{
	/// <summary>
	/// The whole merge, as one object. It holds the three texts and each
	/// decision, so the editor handing the result back has nothing of its own
	/// to keep alive: it applies what this now holds.
	/// </summary>
	public sealed class StrDocMergeVM : INotifyPropertyChanged
	{
		private readonly string m_base;
		private readonly string m_mine;
		private readonly string m_theirs;

		public event PropertyChangedEventHandler PropertyChanged;

		public string FileName { get; }
		public int AutoMergedCount { get; }
		public IReadOnlyList<StrDocConflictVM> Conflicts { get; }

		public bool HasConflicts => Conflicts.Count > 0;

		public bool IsClean => Conflicts.Count == 0;

		/// <summary>
		/// Who the other copy is from, or null when unknown.
		/// <see cref="OtherAuthorLabel"/> falls back to a generic wording, and it
		/// is what the window's words are built from.
		/// </summary>
		public string OtherAuthor { get; }
		public string OtherAuthorLabel { get; }

		public string Headline { get; }
		public string AutoMergedText { get; }

		public int DecisionCount => Conflicts.Count;

		public int DecidedCount => Conflicts.Count(c => c.IsDecided);

		public string ProgressText => $"{DecidedCount} of {DecisionCount} decision{(DecisionCount == 1 ? "" : "s")} made";

		/// <summary>
		/// True when there are no conflicts, so a clean merge can be applied at once.
		/// </summary>
		public bool CanApply => Conflicts.All(c => c.IsDecided);

		#region Commands

		public System.Windows.Input.ICommand ShowSideBySideCommand { get; }

		#endregion

		public StrDocMergeVM(string baseXml, string mineXml, string theirsXml, string fileName = "", string otherAuthor = null)
		{
			m_base = baseXml;
			m_mine = mineXml;
			m_theirs = theirsXml;
			FileName = fileName;
			OtherAuthor = string.IsNullOrWhiteSpace(otherAuthor) ? null : otherAuthor.Trim();
			OtherAuthorLabel = OtherAuthor ?? "someone else";

			StrDocMergeResult result = StrDocMerge.Merge(baseXml, mineXml, theirsXml);

			AutoMergedCount = result.AutoMerged.Count;

			// A conflict is identified by an id, and the readable title is
			// looked up once here rather than again for every card.
			var titles = new TitleLookup(baseXml, mineXml, theirsXml);
			// Every card shares OtherAuthorLabel, so all wording names the same other author.
			Conflicts = result.Conflicts.Select(c => new StrDocConflictVM(c, titles.For(c), OtherAuthorLabel)).ToList();

			// The headline names the conflict for an ordinary single field, and
			// counts otherwise: one conflict is worth a sentence, ten are not.
			Headline = Conflicts.Count == 1
				? "You and " + OtherAuthorLabel + " changed the same field."
				: $"You and {OtherAuthorLabel} changed the same {Conflicts.Count} fields.";

			AutoMergedText = AutoMergedCount == 0
				? "Nothing else changed on both sides."
				: $"{AutoMergedCount} other change{(AutoMergedCount == 1 ? " was" : "s were")} combined automatically.";

			// Cards report their own IsDecided change, and that is passed on as progress and Apply
			// state.
			foreach (StrDocConflictVM card in Conflicts)
				card.PropertyChanged += OnConflictChangedEvent;

			ShowSideBySideCommand = new DelegateCommand(OnShowSideBySide);
		}

		/// <summary>
		/// Builds the merged document once every conflict has a decision.
		///
		/// Between now and calling this, nothing is recorded anywhere. Closing
		/// the window simply abandons the attempt.
		/// </summary>
		public string Apply()
		{
			// ToDictionary throws if two conflicts share the same item id and attribute name, so
			// the merge must yield at most one conflict per field.
			System.Collections.Generic.Dictionary<(string ItemId, string AttributeName), MergeChoice> choices = Conflicts.ToDictionary(c => (c.ItemId, c.AttributeName), c => c.Choice);

			// The merge runs again from the three stored texts rather than from any saved state. A
			// conflict with no matching card falls back to Mine.
			return StrDocMerge.Merge(m_base, m_mine, m_theirs, conflict =>
				choices.TryGetValue((conflict.ItemId, conflict.AttributeName), out MergeChoice choice) ? choice : MergeChoice.Mine).MergedXml;
		}

		#region Helpers

		private void OnConflictChangedEvent(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(StrDocConflictVM.IsDecided))
				return;

			foreach (string property in new[] { nameof(DecidedCount), nameof(ProgressText), nameof(CanApply) })
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}

		private void OnShowSideBySide()
		{
			try
			{
				ServiceProvider.GetGlobalService<IStrDocCompareDialogService>().ShowCompare(
					m_mine, string.IsNullOrEmpty(FileName) ? "Mine" : "Mine — " + FileName,
					null,
					m_theirs, OtherAuthorLabel + "'s version", null);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Resolves an item id to a readable title, from whichever version has
		/// the item. Built once per merge.
		/// </summary>
		private sealed class TitleLookup
		{
			private readonly StrDocSnapshot m_base;
			private readonly StrDocSnapshot m_mine;
			private readonly StrDocSnapshot m_theirs;

			public TitleLookup(string baseXml, string mineXml, string theirsXml)
			{
				m_base = TryParse(baseXml);
				m_mine = TryParse(mineXml);
				m_theirs = TryParse(theirsXml);
			}

			public string For(StrDocConflict conflict)
			{
				// Mine is preferred, then theirs, then base, so the title reflects the user's own
				// copy when the item exists there. A document that fails to parse is skipped, not
				// fatal.
				StrDocItem item = m_mine?.ById(conflict.ItemId) ?? m_theirs?.ById(conflict.ItemId) ?? m_base?.ById(conflict.ItemId);

				return StrDocRowVM.TitleOf(item, conflict.ItemType);
			}

			private static StrDocSnapshot TryParse(string xml)
			{
				try { return StrDocModel.Parse(xml); }
				catch { return null; }
			}
		}
		#endregion
	}
}
