using PelteRa.Assessment.Orchestration.Providers;
using Utilities.DotNet.Services;

namespace PelteRa.ViewModels.Services.Llm;

/// <summary>
/// Friendly, de-duplicated user notification for terminal AI failures (429 / quota / context-limit,
/// bad/unauthorised key, bad model). Lets paths with a UI surface them once with a readable reason
/// instead of a raw provider error blob.
/// </summary>
public static class LlmStatus
{
    private static readonly object s_gate = new();
    private static string? s_last;
    private static DateTime s_lastUtc;
    private static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(8);

    /// <summary>Raised (on whatever thread faulted) with a user-friendly message.</summary>
    public static event Action<string>? ErrorReported;

    public static void ReportException(Exception ex)
    {
        // Cancellation (the user stopping a generation) is not a failure — surfacing it
        // would tell them something went wrong for doing exactly what they asked.
        if (ex is OperationCanceledException)
        {
            return;
        }

        ReportError(Describe(ex));
    }

    public static void ReportError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // One notification per condition per interval, not per request.
        lock (s_gate)
        {
            // Only an identical message within 8 seconds is suppressed; a different message resets
            // the window, so alternating failures are all shown.
            if (message == s_last && DateTime.UtcNow - s_lastUtc < CoalesceWindow)
            {
                return;
            }

            s_last = message;
            s_lastUtc = DateTime.UtcNow;
        }

        // The event is raised outside the lock so a handler that reports again cannot deadlock.
        ErrorReported?.Invoke(message!);
    }

    public static string Describe(Exception ex)
    {
        // The order of the checks matters: a message containing both "(429)" and "api key" is
        // reported as a rate limit.
        var msg = ex.Message ?? "AI request failed.";
        var lower = msg.ToLowerInvariant();

        // Provider-specific phrasing and status codes.
        if (ex is RateLimitException || lower.Contains("(429)") || lower.Contains("rate limit") || lower.Contains("quota")
            || lower.Contains("context length") || lower.Contains("too many tokens") || lower.Contains("max_tokens"))
        {
            return "AI rate/token limit reached — wait a moment and try again.";
        }

        if (lower.Contains("(401)") || lower.Contains("(403)") || lower.Contains("unauthorized") || lower.Contains("invalid api key")
            || lower.Contains("invalid_api_key") || lower.Contains("authentication") || lower.Contains("api key"))
        {
            return "AI request rejected — check your API key in Tools → Settings.";
        }

        // "model" alone is too common, so it counts only together with "not found" or a 400
        // status.
        if (lower.Contains("(404)") || (lower.Contains("model") && (lower.Contains("not found") || lower.Contains("(400)"))))
        {
            return "AI request rejected — the configured model may be invalid (Tools → Settings).";
        }

        // Unknown failure: show a short, single-line reason rather than a provider JSON dump.
        return "AI error: " + Shorten(FirstLine(msg), 140);
    }

    private static string FirstLine(string s)
    {
        var nl = s.IndexOfAny(['\r', '\n']);
        return nl < 0 ? s : s[..nl];
    }

    private static string Shorten(string s, int max)
    {
        s = s.Trim();
        return s.Length > max ? s[..max].TrimEnd() + "…" : s;
    }
}
