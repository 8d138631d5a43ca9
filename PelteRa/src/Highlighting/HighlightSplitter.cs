namespace PelteRa.Highlighting
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Cuts a text into the pieces that match a search string and the pieces between them, so each
	/// can be drawn on its own.
	/// </summary>
	public static class HighlightSplitter
	{
		/// <summary>
		/// A piece of the text, and whether it is a match of the search string.
		/// </summary>
		public readonly record struct Segment(string Text, bool IsMatch);

		/// <summary>
		/// The segments of <paramref name="text"/> in order; joined again they give the text back.
		/// Matching ignores case, and matches never overlap: "aaa" searched for "aa" yields the match
		/// "aa" and the plain "a".
		/// </summary>
		public static IEnumerable<Segment> Split(string text, string search)
		{
			int start = 0;
			for (int index; (index = text.IndexOf(search, start, StringComparison.CurrentCultureIgnoreCase)) >= 0; start = index + search.Length)
			{
				if (index > start)
				{
					yield return new Segment(text.Substring(start, index - start), false);
				}

				yield return new Segment(text.Substring(index, search.Length), true);
			}

			if (start < text.Length)
			{
				yield return new Segment(text.Substring(start), false);
			}
		}
	}
}
