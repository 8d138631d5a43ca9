using System.Text;
using PelteRa.Assessment.Orchestration.Providers;

namespace PelteRa.Assessment.Orchestration;

/// <summary>
/// One real-time progress event emitted while an assessment run executes.
/// </summary>
/// <param name="Phase">The phase this event belongs to.</param>
/// <param name="Level">Outcome/level of the event.</param>
/// <param name="Message">Succinct human-readable message.</param>
/// <param name="TimestampUtc">When the event occurred (UTC).</param>
/// <param name="Usage">Optional LLM usage (tokens, remaining quota) when known.</param>
/// <param name="DurationMs">How long the event took, when timed.</param>
/// <param name="Detail">Optional verbose detail.</param>
public sealed record ProgressEvent(
    AssessmentPhase Phase,
    ProgressLevel Level,
    string Message,
    DateTime TimestampUtc,
    LlmUsage? Usage = null,
    long? DurationMs = null,
    string? Detail = null)
{
    /// <summary>Convenience factory.</summary>
    public static ProgressEvent Of(AssessmentPhase phase, ProgressLevel level, string message, LlmUsage? usage = null, long? durationMs = null, string? detail = null)
        => new(phase, level, message, DateTime.UtcNow, usage, durationMs, detail);

    /// <summary>Informational event.</summary>
    public static ProgressEvent Info(AssessmentPhase phase, string message, string? detail = null)
        => Of(phase, ProgressLevel.Info, message, detail: detail);

    /// <summary>Success event, optionally with how long the step took.</summary>
    public static ProgressEvent Success(AssessmentPhase phase, string message, long? durationMs = null, string? detail = null)
        => Of(phase, ProgressLevel.Success, message, durationMs: durationMs, detail: detail);

    /// <summary>Warning event (non-fatal).</summary>
    public static ProgressEvent Warn(AssessmentPhase phase, string message, string? detail = null)
        => Of(phase, ProgressLevel.Warning, message, detail: detail);

    /// <summary>Error event.</summary>
    public static ProgressEvent Error(AssessmentPhase phase, string message, string? detail = null)
        => Of(phase, ProgressLevel.Error, message, detail: detail);

    /// <summary>User-authored line surfaced mid-run. Distinguished from model narration by <see cref="AssessmentPhase.Update"/>.</summary>
    public static ProgressEvent Update(string message)
        => Of(AssessmentPhase.Update, ProgressLevel.Info, message);

    /// <summary>
    /// Maps the level to the single character shown before the message; Info and any unlisted level
    /// fall back to a middle dot.
    /// </summary>
    private char Glyph => Level switch
    {
        ProgressLevel.Success => '✓',
        ProgressLevel.Warning => '!',
        ProgressLevel.Error => '✗',
        _ => '·',
    };

    /// <inheritdoc/>
    public override string ToString()
    {
        var sb = new StringBuilder();
        // Stored in UTC but rendered in the host's local time, to millisecond precision, so lines
        // read naturally on a live console.
        sb.Append(TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff")).Append(' ');
        // Padding the phase name to eight characters keeps glyphs aligned; longer phase names are
        // not truncated and push the rest of the line right.
        sb.Append(Phase.ToString().ToUpperInvariant().PadRight(8));
        sb.Append(Glyph).Append(' ').Append(Message);

        // The token segment appears when either count is known; a missing side prints as "?"
        // rather than being dropped.
        if (Usage is { InputTokens: not null } or { OutputTokens: not null })
            sb.Append(" · in ").Append(Fmt(Usage.InputTokens)).Append(" / out ").Append(Fmt(Usage.OutputTokens));
        if (Usage is { RequestsRemaining: not null } or { TokensRemaining: not null })
        {
            // Remaining requests print raw while token figures go through Fmt, so 12 requests and
            // 45300 tokens read "quota 12 req, 45.3k".
            sb.Append(" · quota ").Append(Usage.RequestsRemaining?.ToString() ?? "?").Append(" req, ")
              .Append(Fmt(Usage.TokensRemaining));
            // The limit is appended only when known, giving "45.3k/100k tok", otherwise just
            // "45.3k tok".
            if (Usage.TokensLimit is not null) sb.Append('/').Append(Fmt(Usage.TokensLimit));
            sb.Append(" tok");
        }
        if (DurationMs is not null)
            sb.Append(" · ").Append(DurationMs).Append(" ms");
        return sb.ToString();
    }

    /// <summary>
    /// Values of 1000 and up are shown in thousands with at most one decimal: 1500 gives "1.5k",
    /// 2000 gives "2k", 999 stays "999".
    /// </summary>
    internal static string Fmt(int? n) => n is null ? "?" : n >= 1000 ? $"{n / 1000.0:0.#}k" : n.ToString()!;
}
