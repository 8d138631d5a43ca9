namespace PelteRa.Services.Git;

/// <summary>Classification of a single line in a diff.</summary>
public enum EFileDiffLineKind
{
	Unchanged,
	Added,
	Removed,
}

/// <summary>A single line within a diff, annotated with its kind and source location.</summary>
/// <param name="Kind">Whether the line was added, removed, or unchanged.</param>
/// <param name="Text">The line content text.</param>
/// <param name="LineNumberA">1-based line number in file A, or null if the line is added-only.</param>
/// <param name="LineNumberB">1-based line number in file B, or null if the line is removed-only.</param>
public record FileDiffLine(EFileDiffLineKind Kind, string Text, int? LineNumberA, int? LineNumberB);

/// <summary>
/// Computes line-level diffs using an LCS (Longest Common Subsequence) algorithm.
/// </summary>
public class FileDiffService : IFileDiffService
{
	/// <summary>
	/// Computes a unified line-level diff between two content strings.
	/// </summary>
	/// <param name="contentA">The original file content (before).</param>
	/// <param name="contentB">The modified file content (after).</param>
	/// <returns>A list of <see cref="FileDiffLine"/> entries covering both files in order.</returns>
	public IReadOnlyList<FileDiffLine> ComputeDiff(string contentA, string contentB)
	{
		var linesA = SplitLines(contentA);
		var linesB = SplitLines(contentB);

		// Build LCS length matrix (iterative to avoid stack overflow for large inputs)
		var m = linesA.Length;
		var n = linesB.Length;
		// dp[i, j] holds the LCS length of the suffixes starting at i and j, so row m and column n
		// stay zero as the base case.
		var dp = new int[m + 1, n + 1];

		// The table takes (m+1)*(n+1) ints; two 10,000-line files need about 400 MB.
		for (int i = m - 1; i >= 0; i--)
		{
			for (int j = n - 1; j >= 0; j--)
			{
				// Comparison is ordinal, so differences only in case or whitespace show up as
				// changes.
				if (string.Equals(linesA[i], linesB[j], StringComparison.Ordinal))
					dp[i, j] = dp[i + 1, j + 1] + 1;
				else
					dp[i, j] = Math.Max(dp[i + 1, j], dp[i, j + 1]);
			}
		}

		// Reconstruct diff from the DP table
		var result = new List<FileDiffLine>();
		int a = 0, b = 0;
		int lineA = 1, lineB = 1;

		// At each step the path follows the larger LCS branch, keeping the output a minimal edit
		// script.
		while (a < m && b < n)
		{
			if (string.Equals(linesA[a], linesB[b], StringComparison.Ordinal))
			{
				result.Add(new FileDiffLine(EFileDiffLineKind.Unchanged, linesA[a], lineA++, lineB++));
				a++;
				b++;
			}
			else if (dp[a + 1, b] >= dp[a, b + 1])
			{
				result.Add(new FileDiffLine(EFileDiffLineKind.Removed, linesA[a], lineA++, null));
				a++;
			}
			else
			{
				result.Add(new FileDiffLine(EFileDiffLineKind.Added, linesB[b], null, lineB++));
				b++;
			}
		}

		// Trailing deletions
		while (a < m)
		{
			result.Add(new FileDiffLine(EFileDiffLineKind.Removed, linesA[a], lineA++, null));
			a++;
		}

		// Trailing insertions
		while (b < n)
		{
			result.Add(new FileDiffLine(EFileDiffLineKind.Added, linesB[b], null, lineB++));
			b++;
		}

		return result;
	}

	private static string[] SplitLines(string content)
	{
		// Null or empty content gives zero lines, so the diff against it is all added or all
		// removed lines.
		if (string.IsNullOrEmpty(content))
			return Array.Empty<string>();

		// Line endings are unified before splitting, so CRLF against LF files compare equal. A
		// trailing newline yields a final empty line.
		return content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
	}
}
