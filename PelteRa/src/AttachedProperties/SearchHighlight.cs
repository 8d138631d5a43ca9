/*
 * Builds the inlines of a search-result TextBlock as a row of runs, with each match given a
 * background brush. Setting any of the three attached properties rebuilds the whole block. The
 * text is split into match and non-match segments by HighlightSplitter. Every run has a
 * transparent foreground, so only the match backgrounds are visible. Matches are counted in order,
 * and the one whose index equals CurrentOccurrence gets the current-match brush.
 */
namespace PelteRa.AttachedProperties
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Windows.Media;

	using PelteRa.Highlighting;

	/// <summary>
	/// Draws the match highlight and the current-match marker for a <see cref="TextBlock" /> shown
	/// in the search results.
	/// </summary>
	public static class SearchHighlight
	{
		public static void SetText(DependencyObject obj, string value)
		{
			obj.SetValue(TextProperty, value);
		}

		public static string GetText(DependencyObject obj)
		{
			return (string)obj.GetValue(TextProperty);
		}

		public static void SetSearchText(DependencyObject obj, string value)
		{
			obj.SetValue(SearchTextProperty, value);
		}

		public static string GetSearchText(DependencyObject obj)
		{
			return (string)obj.GetValue(SearchTextProperty);
		}

		public static void SetCurrentOccurrence(DependencyObject obj, int value)
		{
			obj.SetValue(CurrentOccurrenceProperty, value);
		}

		public static int GetCurrentOccurrence(DependencyObject obj)
		{
			return (int)obj.GetValue(CurrentOccurrenceProperty);
		}

		private static void OnHighlightChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			if (obj is TextBlock textBlock)
			{
				// Changes on elements other than a TextBlock are ignored.
				Rebuild(textBlock);
			}
		}

		/// <summary>
		/// Rebuilds the inlines from scratch.
		/// </summary>
		private static void Rebuild(TextBlock textBlock)
		{
			textBlock.Inlines.Clear();

			string text = GetText(textBlock);
			string search = GetSearchText(textBlock);
			// A null or empty text or search leaves the block with no inlines at all.
			if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
			{
				return;
			}

			int current = GetCurrentOccurrence(textBlock);
			int occurrence = 0;

			foreach (var segment in HighlightSplitter.Split(text, search))
			{
				var run = new Run(segment.Text) { Foreground = Brushes.Transparent };

				if (segment.IsMatch)
				{
					// Only matches advance the counter. For example, with CurrentOccurrence 1 and
					// three matches, the second match gets CurrentMatchBrush; the default of -1
					// marks none.
					run.Background = (occurrence++ == current) ? CurrentMatchBrush : MatchBrush;
				}

				textBlock.Inlines.Add(run);
			}
		}

		/// <summary>
		/// The text to show and highlight.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
			"Text",
			typeof(string),
			typeof(SearchHighlight),
			new FrameworkPropertyMetadata(null, OnHighlightChanged));

		/// <summary>
		/// The search string whose matches are highlighted.
		/// </summary>
		public static readonly DependencyProperty SearchTextProperty = DependencyProperty.RegisterAttached(
			"SearchText",
			typeof(string),
			typeof(SearchHighlight),
			new FrameworkPropertyMetadata(null, OnHighlightChanged));

		/// <summary>
		/// The index of the occurrence that carries the current-match marker.
		/// </summary>
		public static readonly DependencyProperty CurrentOccurrenceProperty = DependencyProperty.RegisterAttached(
			"CurrentOccurrence",
			typeof(int),
			typeof(SearchHighlight),
			new FrameworkPropertyMetadata(-1, OnHighlightChanged));

		/// <summary>
		/// Both brushes are read once, when the type is initialised, and are shared by every
		/// TextBlock.
		/// </summary>
		private static readonly Brush MatchBrush = SearchHighlightColours.Match;
		private static readonly Brush CurrentMatchBrush = SearchHighlightColours.CurrentMatch;
	}
}
