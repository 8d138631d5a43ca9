using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelteRa.Assessment.Core;
using PelteRa.Assessment.Orchestration.Providers;
using PelteRa.Assessment.Orchestration.Tools;

namespace PelteRa.Assessment.Orchestration;

/// <summary>
/// Runs a multi-turn tool-calling conversation against a provider: send messages + tool
/// specs, execute any requested tools (sandboxed), feed results back, repeat until the model
/// stops asking for tools or the iteration budget runs out.
/// </summary>
public sealed class ToolCallingSession {
    private readonly ILLMProvider m_provider;
    private readonly ToolRegistry m_tools;
    private readonly ToolContext m_context;
    private readonly List<ChatMessage> m_messages = new();

    // How long to wait / how hard to retry when the provider pushes back (rate limits,
    // momentary API hiccups) instead of aborting the whole assessment.
    private const int MaxRateLimitRetries = 5;
    private const int MaxToolCallRetries = 2;

    private static readonly string[] IngestionToolNames = { "build_sfit", "report_progress" };
    private static readonly TimeSpan SafetyMargin = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(70);

    /// <summary>Usage reported by the most recent provider call (token counts and rate-limit headers).</summary>
    private LlmUsage? m_lastUsage;

    public ToolCallingSession(ILLMProvider provider, ToolRegistry tools, ToolContext context, string? systemPrompt = null) {
        m_provider = provider;
        m_tools = tools;
        m_context = context;
        // The system prompt always sits at index 0, which is where ResetToSystem looks for it to
        // keep it across resets.
        if (!string.IsNullOrEmpty(systemPrompt)) m_messages.Add(ChatMessage.System(systemPrompt));
    }

    /// <summary>The conversation so far (system + user + assistant + tool messages) — for persistence/resume.</summary>
    public IReadOnlyList<ChatMessage> Transcript => m_messages;

    /// <summary>Token usage summed across every LLM call the most recent <see cref="RunAsync"/> or
    /// <see cref="RunChunkedAsync"/> made. Null when the provider reported none. The value the
    /// caller sees by the time <see cref="RunAsync"/> returns, so it can price / display the run.</summary>
    public LlmUsage? LastRunUsage { get; private set; }

    /// <summary>
    /// Runs the conversation until the model produces a final (tool-call-free) answer or
    /// <paramref name="maxIterations"/> is exhausted. Reports <see cref="ProgressEvent"/> updates and
    /// honours <paramref name="cancellationToken"/>. <see cref="LastRunUsage"/> afterwards holds the
    /// summed token usage across every LLM call.
    /// </summary>
    /// <param name="attachments">Optional images (schematic pages, SBoM snippets…) attached to
    /// the user prompt on the first turn so the vision-capable model can see them. Null = text only.</param>
    public async Task<string> RunAsync(
        string userPrompt,
        int maxIterations = 50,
        IProgress<ProgressEvent>? progress = null,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ChatAttachment>? attachments = null) {
        m_messages.Add(ChatMessage.User(userPrompt, attachments));
        // Usage is cleared on every call, so ContinueAsync also reports only its own calls, not
        // the whole conversation.
        LastRunUsage = null;
        string answer = await RunLoopAsync(maxIterations, forceFinalOnBudget: true, progress, cancellationToken).ConfigureAwait(false);
        progress?.Report(ProgressEvent.Success(AssessmentPhase.Finalize, "Assessment complete.", detail: answer));
        return answer;
    }

    /// <summary>
    /// Continues an existing conversation (this transcript kept as-is, so e.g. already-parsed SFIT
    /// data stays in context) with a new user prompt — for "assess this", then later "deep dive".
    /// <paramref name="attachments"/> as for <see cref="RunAsync"/>.
    /// </summary>
    public Task<string> ContinueAsync(
        string userPrompt,
        int maxIterations = 50,
        IProgress<ProgressEvent>? progress = null,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ChatAttachment>? attachments = null)
        => RunAsync(userPrompt, maxIterations, progress, cancellationToken, attachments);

    /// <summary>
    /// Adds background context (e.g. a report produced by an earlier assessment in this session)
    /// to the conversation without running it. Appended to the transcript so later
    /// turns can continue from it.
    /// </summary>
    public void SeedContext(string context) {
        if (!string.IsNullOrWhiteSpace(context)) m_messages.Add(ChatMessage.User(context));
    }

    /// <summary>
    /// Runs a large input as several successive tool-calling batches instead of one giant request,
    /// so each call stays small enough for a provider's per-minute token budget. Each chunk starts
    /// from the system prompt alone and may only use the ingestion tools; between chunks the session
    /// cools down per the last advertised token reset, and <see cref="PaceAsync"/> and the 429 retry
    /// wrapper spread each call within the provider's allowance. The finalising pass then starts
    /// fresh again with <paramref name="finalizeMessage"/>. <see cref="LastRunUsage"/> sums every call.
    /// </summary>
    public async Task<string> RunChunkedAsync(
        IReadOnlyList<string> chunks,
        string finalizeMessage,
        int batchMaxIterations = 12,
        int finalMaxIterations = 50,
        IProgress<ProgressEvent>? progress = null,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ChatAttachment>? attachments = null) {
        LastRunUsage = null;
        for (int i = 0; i < chunks.Count; i++) {
            ResetToSystem();
            // Attachments go with the first chunk only. Later chunks are text-only.
            m_messages.Add(ChatMessage.User(chunks[i], i == 0 ? attachments : null));
            progress?.Report(ProgressEvent.Info(AssessmentPhase.Prompt, $"Ingesting input part {i + 1}/{chunks.Count}…", chunks[i]));
            // The answer from an ingestion pass is discarded. Only the tool side effects and the
            // token usage carry over.
            await RunLoopAsync(batchMaxIterations, forceFinalOnBudget: false, progress, cancellationToken,
                               IngestionToolNames).ConfigureAwait(false);
            // The cooldown also runs after the last chunk, before the finalising pass, so the
            // final pass starts with a fresh window.
            await CooldownAsync(progress, cancellationToken).ConfigureAwait(false);
        }

        // Assess from the ingested parts alone — reset so nothing else in the context (no tool
        // results, no prior answers) gets re-sent on the final pass.
        ResetToSystem();
        m_messages.Add(ChatMessage.User(finalizeMessage));
        progress?.Report(ProgressEvent.Info(AssessmentPhase.Finalize, "All input ingested — finalising assessment…", finalizeMessage));
        string answer = await RunLoopAsync(finalMaxIterations, forceFinalOnBudget: true, progress, cancellationToken).ConfigureAwait(false);
        progress?.Report(ProgressEvent.Success(AssessmentPhase.Finalize, "Assessment complete.", detail: answer));
        return answer;
    }

    // ---- core loop ----

    private async Task<string> RunLoopAsync(int maxIterations, bool forceFinalOnBudget,
        IProgress<ProgressEvent>? progress, CancellationToken cancellationToken,
        IReadOnlyList<string>? toolNames = null) {
        // A null toolNames offers every registered tool. Chunk passes pass IngestionToolNames to
        // restrict the model to ingestion.
        IReadOnlyList<ToolSpec> specs = m_tools.Specs(toolNames);
        for (int iteration = 0; iteration < maxIterations; iteration++) {
            // This timing includes any pacing or rate-limit waits inside CompleteAsync, not just
            // the model call.
            var llmSw = Stopwatch.StartNew();
            AssistantTurn turn = await CompleteAsync(specs, progress, cancellationToken).ConfigureAwait(false);
            llmSw.Stop();
            // The assistant turn must be appended before its tool results, so each ToolResult
            // follows the turn that requested it.
            m_messages.Add(ChatMessage.Assistant(turn.Text, turn.ToolCalls, turn.ReasoningBlocksJson));

            // Fold this call's token counts into the running total for the run.
            if (turn.Usage is { } u && (u.InputTokens is not null || u.OutputTokens is not null)) {
                // A count the provider left null adds zero. For example, 1200 in plus null out on
                // top of 500/300 gives 1700/300.
                LastRunUsage = new LlmUsage(
                    (LastRunUsage?.InputTokens ?? 0) + (u.InputTokens ?? 0),
                    (LastRunUsage?.OutputTokens ?? 0) + (u.OutputTokens ?? 0));
            }

            ReportThinking(turn, progress);

            string status = turn.ToolCalls.Count > 0
                ? $"turn {iteration + 1} · {turn.ToolCalls.Count} tool call(s)"
                : $"turn {iteration + 1} · final answer";
            string llmDetail = turn.Text ?? $"(no assistant text — {turn.ToolCalls.Count} tool call(s) requested)";
            progress?.Report(ProgressEvent.Of(AssessmentPhase.Llm, ProgressLevel.Info, status,
                usage: turn.Usage, durationMs: llmSw.ElapsedMilliseconds, detail: llmDetail));

            // A turn with no tool calls ends the loop. Null text becomes an empty answer.
            if (turn.ToolCalls.Count == 0) return turn.Text ?? string.Empty;

            foreach (ToolCall call in turn.ToolCalls) {
                // The model's own progress/reasoning channel — surfaces as a live message without
                // being a tool that can do anything (see ReportProgressTool).
                if (call.Name == "report_progress") {
                    string note = ProgressMessageFrom(call.ArgumentsJson);
                    if (!string.IsNullOrWhiteSpace(note)) progress?.Report(ProgressEvent.Update(note));
                    // Every tool call id gets a result message, including this no-op one, so the
                    // next request carries an answer for each call.
                    m_messages.Add(ChatMessage.ToolResult(call.Id, "{\"ok\":true}"));
                    continue;
                }

                progress?.Report(ProgressEvent.Info(AssessmentPhase.Tool, call.Name + " (" + Bytes(call.ArgumentsJson.Length) + " args)", Pretty(call.ArgumentsJson)));
                var toolSw = Stopwatch.StartNew();
                (string result, bool ok, string? error) = await ExecuteToolAsync(call, cancellationToken).ConfigureAwait(false);
                toolSw.Stop();
                progress?.Report(ok
                    ? ProgressEvent.Success(AssessmentPhase.Tool, call.Name, durationMs: toolSw.ElapsedMilliseconds, detail: Pretty(result))
                    : ProgressEvent.Error(AssessmentPhase.Tool, call.Name + ": " + error,
                        detail: "arguments:\n" + Pretty(call.ArgumentsJson) + "\n\nerror:\n" + error));
                // Failures are appended too, as a JSON error, so the model sees what went wrong
                // and can adjust instead of the run aborting.
                m_messages.Add(ChatMessage.ToolResult(call.Id, result));
            }
        }

        // Ingestion passes never force a final answer. Their text is not used.
        if (!forceFinalOnBudget) return string.Empty;

        // Budget exhausted: ask the model for a final text-only assessment based on what it has so far.
        progress?.Report(ProgressEvent.Warn(AssessmentPhase.Finalize, "Tool budget reached — forcing a final answer.", null));
        m_messages.Add(ChatMessage.User(
            "You have reached the tool-call budget for this run. Do not request any more tools. " +
            "Provide your final assessment now as your text response, based on what you have already gathered. " +
            "If you were not able to save a report document, include your full conclusions here."));
        var fsw = Stopwatch.StartNew();
        // An empty tool list is sent so the final request offers the model no tools.
        AssistantTurn final = await CompleteAsync(Array.Empty<ToolSpec>(), progress, cancellationToken).ConfigureAwait(false);
        fsw.Stop();
        m_messages.Add(ChatMessage.Assistant(final.Text, final.ToolCalls, final.ReasoningBlocksJson));
        ReportThinking(final, progress);
        progress?.Report(ProgressEvent.Of(AssessmentPhase.Llm, ProgressLevel.Info, "final turn",
            usage: final.Usage, durationMs: fsw.ElapsedMilliseconds, detail: final.Text));
        // Blank final text is replaced with a fixed explanation, so callers never get an empty
        // string from a forced finish.
        return string.IsNullOrWhiteSpace(final.Text)
            ? "The assessment reached its tool-call budget before completing. Please retry, narrowing the scope (e.g. a single schematic sheet) so it can finish."
            : final.Text!;
    }

    /// <summary>Emits a provider's reasoning as its own "chat" (not tool) line.</summary>
    private static void ReportThinking(AssistantTurn turn, IProgress<ProgressEvent>? progress) {
        if (progress is null || string.IsNullOrWhiteSpace(turn.Thinking)) return;
        progress.Report(ProgressEvent.Info(
            AssessmentPhase.Info,
            $"💭 reasoning ({turn.Thinking!.Length} chars)",
            turn.Thinking));
    }

    /// <summary>
    /// Keeps the system prompt, drops every other message — ahead of a fresh chunk or the
    /// finalising pass, where nothing accumulated earlier should be re-sent.
    /// </summary>
    private void ResetToSystem() {
        // Only a System message at index 0 is kept. With no system prompt the transcript ends up
        // empty.
        ChatMessage? system = m_messages.Count > 0 && m_messages[0].Role == ChatRole.System
            ? m_messages[0] : null;
        m_messages.Clear();
        if (system is not null) m_messages.Add(system);
    }

    /// <summary>
    /// Waits out a minute-scale reset window after the most recent usage report, so consecutive
    /// chunks don't burn the next one's budget. Silent no-op when none was reported.
    /// </summary>
    private async Task CooldownAsync(IProgress<ProgressEvent>? progress, CancellationToken ct) {
        // This depends on m_lastUsage from the latest call, which is null when that provider
        // reported no usage. A zero or negative reset means no wait.
        if (m_lastUsage?.ResetTokens is not { } reset || reset <= TimeSpan.Zero) return;
        // For example, a 30 s reset waits 35 s. A 90 s reset is capped to 70 s.
        TimeSpan wait = Clamp(reset + SafetyMargin);
        progress?.Report(ProgressEvent.Warn(AssessmentPhase.Llm, $"Cooldown between input parts — waiting {wait.TotalSeconds:0.#}s…", null));
        await Task.Delay(wait, ct).ConfigureAwait(false);
    }

    /// <summary>One model turn, retrying on rate limits per their advertised backoff.</summary>
    private async Task<AssistantTurn> CompleteAsync(IReadOnlyList<ToolSpec> specs, IProgress<ProgressEvent>? progress, CancellationToken ct) {
        // Pacing runs once per turn, before the first attempt. The retries below rely on the
        // advertised backoff instead.
        await PaceAsync(progress, ct).ConfigureAwait(false);

        int rateLimitAttempts = 0;
        int toolCallAttempts = 0;
        while (true) {
            try {
                AssistantTurn turn = await m_provider.CompleteAsync(m_messages, specs, ct).ConfigureAwait(false);
                // This is overwritten on every successful call, even with null, so pacing and
                // cooldown always use the most recent response only.
                m_lastUsage = turn.Usage;
                return turn;
            } catch (RateLimitException rle) {
                // A reset measured in minutes is a per-DAY (or otherwise long) quota — retrying
                // just attacks the wall until the day rolls over. Fail fast with a clear message
                // instead of burning an hour of waits.
                if (rle.RetryAfter > TimeSpan.FromMinutes(2))
                    throw new HttpRequestException(
                        $"Rate limit with a ~{rle.RetryAfter.TotalMinutes:0}-minute reset — likely a per-day free-tier request quota. " +
                        "Wait for the daily reset, switch model/key, or make fewer requests (prefer one build_sfit call over many batches). " +
                        rle.Message);

                // Post-increment allows five waits. The sixth consecutive rate limit rethrows the
                // original exception.
                if (rateLimitAttempts++ >= MaxRateLimitRetries) throw;
                // A RetryAfter between 65 s and 120 s is capped at MaxWait, so the retry may come
                // before the advertised reset.
                TimeSpan wait = Clamp(rle.RetryAfter + SafetyMargin);
                progress?.Report(ProgressEvent.Warn(AssessmentPhase.Llm, $"Rate-limited — waiting {wait.TotalSeconds:0.#}s (retry {rateLimitAttempts}/{MaxRateLimitRetries})…", null));
                await Task.Delay(wait, ct).ConfigureAwait(false);
            } catch (ToolCallGenerationException) {
                // Model emitted a tool call the provider couldn't parse — usually transient or weak-
                // model garble. Retry once or twice, then surface a clear message.
                if (toolCallAttempts++ >= MaxToolCallRetries)
                    throw new HttpRequestException(
                        "The model repeatedly produced a tool call the provider could not parse (e.g. Groq tool_use_failed). " +
                        "This model is likely too weak for a tool call this large — try a stronger / larger-context model " +
                        "(e.g. Gemini, which also has a far higher token-per-minute limit) or narrow the scope.");
                progress?.Report(ProgressEvent.Warn(AssessmentPhase.Llm, $"Model emitted an unparseable tool call — retrying ({toolCallAttempts}/{MaxToolCallRetries})…", null));
                // A short fixed pause, because this failure carries no advertised backoff.
                await Task.Delay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Pre-waits before a call when the last response said a token window is nearly spent, so a
    /// "near the limit" event becomes an early, quiet pause rather than an avoidable mid-call 429
    /// with a long enforced cool-down. No-op without both advertised values.
    /// </summary>
    private async Task PaceAsync(IProgress<ProgressEvent>? progress, CancellationToken ct) {
        // Both the remaining-token count and the reset time must be present. Otherwise there is no
        // basis to pace.
        if (m_lastUsage is not { TokensRemaining: { } remaining, ResetTokens: { } reset }) return;

        // Rough token cost of the next request: the last call's input plus output,
        // with a fixed fallback when it reported none.
        int projected = (m_lastUsage.InputTokens ?? 0) + (m_lastUsage.OutputTokens ?? 0);
        // With no reported counts, 3000 tokens is assumed as the next request's cost.
        if (projected <= 0) projected = 3000;
        // For example, 2000 remaining against a last call of 1500 in plus 800 out (2300) triggers
        // a wait. 2300 remaining would not.
        if (remaining >= projected) return;

        TimeSpan wait = Clamp(reset + SafetyMargin);
        // Only a non-positive reset reaches this point, since Clamp never returns less than zero.
        if (wait <= TimeSpan.Zero) return;
        progress?.Report(ProgressEvent.Warn(AssessmentPhase.Llm, $"Pacing for token limit — {remaining} tokens left this minute, waiting {wait.TotalSeconds:0.#}s…", null));
        await Task.Delay(wait, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// This bounds every wait to 0–70 s, so a bad or huge advertised value can neither go negative
    /// nor stall the session for long.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan t) {
        if (t < TimeSpan.Zero) return TimeSpan.Zero;
        if (t > MaxWait) return MaxWait;
        return t;
    }

    // ---- progress-detail formatting ----

    private static string Bytes(int n) => n < 1024 ? $"{n} B" : $"{n / 1024.0:0.#} KB";

    private static string ProgressMessageFrom(string argumentsJson) {
        try {
            // Empty arguments count as an empty object. A missing or non-string "message", or any
            // parse error, yields an empty note, which is then not reported.
            return JsonNode.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson)?["message"]?.GetValue<string>() ?? string.Empty;
        } catch { return string.Empty; }
    }

    /// <summary>Pretty-prints a JSON string; returns it unchanged if it isn't valid JSON.</summary>
    private static string Pretty(string json) {
        try {
            // JsonNode.Parse throws JsonException for empty or malformed input, which the catch
            // below returns verbatim.
            return JsonSerializer.Serialize(JsonNode.Parse(json), new JsonSerializerOptions { WriteIndented = true });
        } catch (JsonException) {
            return json;
        }
    }

    private async Task<(string result, bool ok, string? error)> ExecuteToolAsync(ToolCall call, CancellationToken cancellationToken) {
        // An unknown tool name becomes an error result for the model rather than an exception, so
        // the loop continues.
        if (!m_tools.TryGet(call.Name, out IAssessmentTool? tool)) {
            return (JsonError("Unknown tool '" + call.Name + "'."), false, "unknown tool");
        }
        try {
            var result = await tool!.ExecuteAsync(call.ArgumentsJson, m_context, cancellationToken).ConfigureAwait(false);
            return (result, true, null);
        } catch (Exception ex) {
            return (JsonError(call.Name + " failed: " + ex.Message), false, ex.Message);
        }
    }

    /// <summary>
    /// Serialising an anonymous object escapes the message, so quotes in tool names or exception
    /// text keep the result valid JSON.
    /// </summary>
    private static string JsonError(string message) => JsonSerializer.Serialize(new { error = message });
}
