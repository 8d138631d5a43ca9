using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelteRa.Assessment.Orchestration.Providers;
using PelteRa.Services.AI;
using PelteRa.ViewModels.Services.Llm;

namespace PelteRa.ViewModels.Services.Documents;

/// <summary>
/// "Type for me": next-phrase / next-sentence prediction for the requirement description fields,
/// riding on whichever AI provider is already configured (<see cref="LlmProviderSettings"/>).
/// The UI binds a tab-accept ghost suggestion off <see cref="SuggestAsync"/>.
///
/// Token cost is deliberately bounded: only the text before the caret is sent and the capped
/// sibling context is tiny next to a generation call. <see cref="IsAvailable"/> is false when the
/// feature is disabled, the active provider is the mock or demo provider, or no API key is
/// configured, so the feature silently disappears rather than erroring.
/// </summary>
public sealed class InlineCompletionService : IInlineCompletionService
{
	/// <summary>
	/// Bounds the suggestion cache; once a 65th distinct key is added, the oldest inserted key is
	/// evicted (insertion order, not last use).
	/// </summary>
	private const int CacheCap = 64;

	private readonly Dictionary<string, string> m_cache = new(StringComparer.Ordinal);
	private readonly Queue<string> m_cacheOrder = new();

	public static InlineCompletionService Shared { get; } = new();

	/// <summary>
	/// Each read reloads both settings, so toggling the feature or key takes effect without
	/// restarting; SuggestAsync repeats the same checks because availability can change between the
	/// two calls.
	/// </summary>
	public bool IsAvailable
	{
		get
		{
			if (!InlineCompletionSettings.Load().Enabled)
				return false;
			var providerSettings = LlmProviderSettings.Load();
			var kind = ResolveKind(providerSettings.ProviderKind);
			bool unsupported = kind is ProviderKind.Mock or ProviderKind.Demo;
			return !unsupported && !string.IsNullOrWhiteSpace(providerSettings.ResolveApiKey());
		}
	}

	public async Task<string?> SuggestAsync(InlineCompletionContext context, CancellationToken cancellationToken)
	{
		var settings = InlineCompletionSettings.Load();
		if (!settings.Enabled)
			return null;

		// Mock and demo providers are not used for completion; a blank key disables the feature silently.
		var providerSettings = LlmProviderSettings.Load();
		var kind = ResolveKind(providerSettings.ProviderKind);
		string apiKey = providerSettings.ResolveApiKey();
		bool unsupported = kind is ProviderKind.Mock or ProviderKind.Demo;
		if (unsupported || string.IsNullOrWhiteSpace(apiKey))
			return null;
		if (string.IsNullOrWhiteSpace(context.Prefix) && context.SiblingValues.Count == 0)
			return null; // nothing to base a prediction on

		string cacheKey = context.ItemTypeName + '\u0001' + context.AttributeName + '\u0001' + context.Prefix;
		if (TryGetCached(cacheKey, out string? hit))
			return hit;

		string? model = !string.IsNullOrWhiteSpace(settings.ModelOverride)
			? settings.ModelOverride.Trim()
			: string.IsNullOrWhiteSpace(providerSettings.Model) ? null : providerSettings.Model.Trim();
		string? baseUrl = string.IsNullOrWhiteSpace(providerSettings.BaseUrl) ? null : providerSettings.BaseUrl.Trim();
		ILLMProvider provider = ProviderFactory.Create(kind, apiKey, model, baseUrl);

		var messages = new List<ChatMessage>
		{
			ChatMessage.System(BuildSystemPrompt(settings.Scope)),
			ChatMessage.User(BuildUserPrompt(context)),
		};

		string? suggestion;
		try
		{
			// No tools, no streaming: this is a single short completion.
			var response = await provider.CompleteAsync(messages, Array.Empty<ToolSpec>(), cancellationToken)
				.ConfigureAwait(false);
			suggestion = PostProcess(response.Text, context.Prefix, settings.Scope);
		}
		catch (OperationCanceledException)
		{
			throw; // the edit moved on; the caller discards this anyway
		}
		catch (Exception ex)
		{
			LlmStatus.ReportException(ex);
			suggestion = null; // a failed completion must never surface as an error in the document
		}

		// Null results are cached too, so a prefix that failed or produced nothing is not re-sent
		// until evicted; cancellation skips this because it rethrows above.
		Cache(cacheKey, suggestion);
		return suggestion;
	}

	/// <summary>
	/// Fixed system prompt followed by the length rule for the requested scope.
	/// </summary>
	private static string BuildSystemPrompt(string scope)
	{
		var rule = scope switch
		{
			"Words" => "Keep it very short — just the next few words.",
			"Line" => "Keep it to at most one line (one clause or sentence).",
			_ => "Keep it to at most one concise sentence; prefer fewer words when context is thin.",
		};
		return "You are an inline writing assistant inside a structured engineering-document editor (requirements, safety analyses, definitions). Continue the user's current text naturally, matching the document's style and terminology. Output ONLY the continuation that should follow the cursor — no preamble, no quotes, no markdown, and do NOT repeat any of the text the user already typed. " + rule;
	}

	private static string BuildUserPrompt(InlineCompletionContext c)
	{
		var sb = new StringBuilder();
		sb.Append("Item type: ").Append(string.IsNullOrWhiteSpace(c.ItemTypeName) ? "(generic)" : c.ItemTypeName).Append('\n');
		sb.Append("Field: ").Append(c.AttributeName).Append('\n');
		if (c.SiblingValues.Count > 0)
		{
			sb.Append("\nExisting entries in this document (same field) for style reference:\n");
			foreach (string v in c.SiblingValues)
				sb.Append("- ").Append(Trim(v, 240)).Append('\n');
		}
		sb.Append("\nThe user is typing this field now. Continue from the cursor (marked │):\n");
		sb.Append(c.Prefix).Append('│');
		return sb.ToString();
	}

	/// <summary>
	/// Normalise the raw completion into a ghost-text-ready fragment: keep the well-formedness
	/// rules of the scope (first line / short), strip a leading quote or repeated prefix overlap,
	/// and rejoin with a space when the model dropped the separating space.
	/// </summary>
	public static string? PostProcess(string? raw, string prefix, string scope = "Sentence")
	{
		if (string.IsNullOrWhiteSpace(raw))
			return null;
		string s = raw.Replace("\r\n", "\n");

		// First line only: a completion the user controls is one clause, never a paragraph.
		int nl = s.IndexOf('\n');
		if (nl >= 0)
			s = s[..nl];
		// Captured before Trim, because NeedsLeadingSpace keys off whether the model itself began
		// with whitespace (or, once a restated tail is dropped, whether the remainder does).
		bool leadingSpace = s.Length > 0 && char.IsWhiteSpace(s[0]);
		s = s.Trim();

		s = Unquote(s);
		// Runs after Unquote, so a quoted restatement of the prefix is also stripped; if the whole
		// suggestion is overlap the result is empty and null is returned.
		string rest = DropPrefixOverlap(s, prefix);
		if (rest.Length < s.Length)
			leadingSpace = rest.Length > 0 && char.IsWhiteSpace(rest[0]);
		s = rest;
		if (s.Length == 0)
			return null;

		// Scope caps beyond the prompt's instruction — because a model ignores instructions often
		// enough that the UI can never trust the prompt alone.
		s = scope switch
		{
			"Words" => CapToWords(s, 6),
			"Line" => Hard(s, 200),
			_ => CapToSentence(s, 200), // one sentence: up to and including the first terminator
		};
		// A cap can leave nothing, e.g. CapToWords with leading text that trims away, so empty is
		// treated as no suggestion.
		if (s.Length == 0)
			return null;

		// Ghost text must read as continuing the prefix: if the prefix doesn't already end with
		// whitespace and the suggestion doesn't start with punctuation/whitespace, the boundary
		// space was dropped — restore it rather than producing "requirementis".
		return NeedsLeadingSpace(prefix, s, leadingSpace) ? " " + s : s;
	}

	/// <summary>
	/// The provider's text lost its separating space: the prefix doesn't end in whitespace, the
	/// suggestion doesn't begin with whitespace, and the next word looks like a new word rather than
	/// a punctuation mark. Keyed off the leading space of what remains after a dropped overlap, or
	/// else of the model's own text.
	/// </summary>
	private static bool NeedsLeadingSpace(string prefix, string suggestion, bool modelLeadingSpace)
	{
		if (!modelLeadingSpace || prefix.Length == 0 || suggestion.Length == 0)
			return false;
		if (char.IsWhiteSpace(prefix[^1]) || char.IsWhiteSpace(suggestion[0]))
			return false;
		char first = suggestion[0];
		// Closing punctuation attaches directly, e.g. prefix "the system" plus ", which" stays
		// without a space.
		return first is not ('.' or ',' or ';' or ':' or '!' or '?' or ')' or ']' or '}' or '\'' or '’' or '”');
	}

	private static string CapToWords(string s, int maxWords)
	{
		int count = 0;
		bool inWord = false;
		for (int i = 0; i < s.Length; i++)
		{
			bool boundary = char.IsWhiteSpace(s[i]);
			if (!boundary && !inWord)
			{
				inWord = true;
				// Cuts at the start of the seventh word: "a b c d e f g" with max 6 returns "a b c
				// d e f".
				if (++count > maxWords)
					return s[..i].TrimEnd();
			}
			else if (boundary)
			{
				inWord = false;
			}
		}
		return s;
	}

	private static string Hard(string s, int maxChars) =>
		s.Length > maxChars ? s[..maxChars].TrimEnd() : s;

	private static string Unquote(string s)
	{
		if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
			return s[1..^1].Trim();
		return s;
	}

	/// <summary>
	/// Models often restate the tail of the prefix. Trim any leading run that the user already wrote,
	/// so accepting never produces "systemsystem".
	/// </summary>
	private static string DropPrefixOverlap(string suggestion, string prefix)
	{
		if (prefix.Length == 0)
			return suggestion;
		// Only the last 60 characters are compared, keeping the longest-overlap search bounded on
		// long fields.
		string tail = prefix.Length > 60 ? prefix[^60..] : prefix;
		// Longest overlap first, case-insensitive, starting at a word start in the prefix: prefix
		// "The system" and suggestion "System shall" returns " shall".
		for (int n = Math.Min(tail.Length, suggestion.Length); n > 0; n--)
		{
			int start = prefix.Length - n;
			if ((start == 0 || !char.IsLetterOrDigit(prefix[start - 1]))
				&& tail.EndsWith(suggestion[..n], StringComparison.OrdinalIgnoreCase))
				return suggestion[n..];
		}
		return suggestion;
	}

	private static string CapToSentence(string s, int maxChars)
	{
		int term = -1;
		for (int i = 0; i < s.Length; i++)
		{
			// A terminator counts only at the end or before whitespace, so "1.5" or "e.g"
			// mid-token does not end the sentence; the 200-character cap still applies after.
			if (s[i] is '.' or '!' or '?' && (i + 1 >= s.Length || char.IsWhiteSpace(s[i + 1])))
			{
				term = i + 1;
				break;
			}
		}
		if (term > 0)
			s = s[..term];
		if (s.Length > maxChars)
			s = s[..maxChars].TrimEnd();
		return s.Trim();
	}

	private static string Trim(string s, int max)
	{
		s = s.Replace("\n", " ").Trim();
		// Sibling values are flattened to one line and cut at max characters plus an ellipsis, so
		// one long entry cannot dominate the prompt.
		return s.Length <= max ? s : s[..max] + "…";
	}

	private bool TryGetCached(string key, out string? value)
	{
		lock (m_cache)
			return m_cache.TryGetValue(key, out value);
	}

	private void Cache(string key, string? value)
	{
		lock (m_cache)
		{
			if (m_cache.ContainsKey(key))
				return;
			// Stored with the null-forgiving operator, so a cached null hit comes back as null
			// from TryGetCached.
			m_cache[key] = value!;
			m_cacheOrder.Enqueue(key);
			if (m_cacheOrder.Count > CacheCap)
			{
				string old = m_cacheOrder.Dequeue();
				m_cache.Remove(old);
			}
		}
	}

	/// <summary>
	/// Matching is exact and case-sensitive; any unrecognised or null kind falls back to OpenAI.
	/// </summary>
	private static ProviderKind ResolveKind(string? kind) => kind switch
	{
		"mock" => ProviderKind.Mock,
		"demo" => ProviderKind.Demo,
		"anthropic" => ProviderKind.Anthropic,
		_ => ProviderKind.OpenAi,
	};
}
