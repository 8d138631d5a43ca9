namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>
/// Tool marks a message carrying a tool result, paired with its call through ToolCallId.
/// </summary>
public enum ChatRole { System, User, Assistant, Tool }

/// <summary>A tool invocation emitted by the model.</summary>
public sealed record ToolCall(string Id, string Name, string ArgumentsJson);

/// <summary>
/// An image attachment on a user turn — e.g. a screenshot/evidence gathered by
/// a tool and fed back to a multimodal model. <paramref name="Base64Data"/> is
/// raw (no data-URL prefix); each provider wraps it per its own API.
/// </summary>
public sealed record ChatAttachment(string MediaType, string Base64Data, string FileName);

/// <summary>
/// A conversation message. Assistant messages may carry tool calls and a
/// round-trip reasoning context; Tool messages carry the result of a call.
/// </summary>
public sealed record ChatMessage(
    ChatRole Role,
    string? Text = null,
    IReadOnlyList<ToolCall>? ToolCalls = null,
    string? ToolCallId = null,
    // Supplementary media for vision-capable models. Only User messages use it;
    // each provider inlines images per its own wire format.
    IReadOnlyList<ChatAttachment>? Attachments = null,
    // Anthropic extended thinking: the raw `thinking`/`redacted_thinking` content
    // blocks of the assistant turn that issued tool_use, serialized as a JSON
    // array in assistant-content order. Anthropic verifies these signed blocks on
    // the next request and requires them to be replayed, immediately before the
    // tool_use block they preceded, or rejects the request. Null for every other
    // provider — it is a wire artifact, not provider-neutral data, so it stays
    // opaque here and only the Anthropic builder interprets it.
    string? ReasoningBlocksJson = null)
{
    public static ChatMessage System(string text) => new(ChatRole.System, text);
    public static ChatMessage User(string text) => new(ChatRole.User, text);
    /// <summary>
    /// A null or empty attachments list yields a plain text User message.
    /// </summary>
    public static ChatMessage User(string text, IReadOnlyList<ChatAttachment>? attachments)
        => new(ChatRole.User, text, Attachments: attachments);
    /// <summary>
    /// Pass back the ReasoningBlocksJson from the AssistantTurn unchanged when replaying a
    /// tool-calling turn. Dropping it makes the next Anthropic request fail.
    /// </summary>
    public static ChatMessage Assistant(string? text, IReadOnlyList<ToolCall>? calls = null,
        string? reasoningBlocksJson = null)
        => new(ChatRole.Assistant, text, calls, ReasoningBlocksJson: reasoningBlocksJson);
    /// <summary>
    /// callId must equal the Id of a ToolCall from an earlier Assistant message, since that is how
    /// a result is paired with its call.
    /// </summary>
    public static ChatMessage ToolResult(string callId, string result)
        => new(ChatRole.Tool, result, ToolCallId: callId);
}

/// <summary>
/// ParametersSchema is a JSON schema held as a raw string and passed to the provider as is.
/// </summary>
public sealed record ToolSpec(string Name, string Description, string ParametersSchema);

/// <summary>
/// LLM token accounting for one call (or summed over a run). Counts only —
/// never prompts or completions. Providers surface whatever metadata they have;
/// fields a provider doesn't expose stay null.
/// </summary>
public sealed record LlmUsage(
    int? InputTokens = null,
    int? OutputTokens = null,
    int? RequestsRemaining = null,
    int? TokensRemaining = null,
    string? Reset = null,
    // Raw rate-limit detail from the HTTP headers; no effect on token accounting.
    int? TokensLimit = null,
    TimeSpan? ResetTokens = null);

/// <summary>
/// ToolCalls is non-nullable, unlike on ChatMessage, so a turn with no calls should carry an empty
/// list. Thinking is readable text; ReasoningBlocksJson is the opaque form to replay.
/// </summary>
public sealed record AssistantTurn(
    string? Text,
    IReadOnlyList<ToolCall> ToolCalls,
    LlmUsage? Usage = null,
    string? Thinking = null,
    // Anthropic extended thinking: the raw `thinking`/`redacted_thinking` content
    // blocks of this turn, as a JSON array in assistant-content order — only the
    // Anthropic provider populates it.
    string? ReasoningBlocksJson = null);

/// <summary>
/// Chat provider: sends the conversation plus available tools, returns the next
/// assistant turn (content and/or tool calls). Implementations own the wire
/// format; tool calls normalize to backend-style names (e.g. run_tool).
/// </summary>
public interface ILLMProvider
{
    /// <summary>Short provider id ("anthropic", "openai", "mock"); callers compare it case-insensitively.</summary>
    string Name { get; }

    /// <summary>
    /// Returns one assistant turn per call; the caller appends it and any Tool results to the
    /// conversation and calls again. A RateLimitException carries how long to wait before that
    /// retry.
    /// </summary>
    Task<AssistantTurn> CompleteAsync(
        IReadOnlyList<ChatMessage> conversation,
        IReadOnlyList<ToolSpec> tools,
        CancellationToken cancellationToken);

    /// <summary>
    /// Streaming form of <see cref="CompleteAsync"/>: text deltas are reported as they arrive and
    /// the same turn shape is returned. A provider without a streaming wire path returns its
    /// buffered turn and reports the whole text as one delta.
    /// </summary>
    async Task<AssistantTurn> CompleteStreamingAsync(
        IReadOnlyList<ChatMessage> conversation,
        IReadOnlyList<ToolSpec> tools,
        IProgress<string>? onTextDelta,
        CancellationToken cancellationToken)
    {
        AssistantTurn turn = await CompleteAsync(conversation, tools, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(turn.Text)) onTextDelta?.Report(turn.Text);
        return turn;
    }
}

/// <summary>
/// Thrown when a provider signals we're over our request-rate or token-rate
/// budget. Carries how long to wait before retrying.
/// </summary>
public sealed class RateLimitException : Exception
{
    /// <summary>
    /// The wait before the next attempt, taken from the provider's rate-limit signal. For example,
    /// 30 seconds means no retry until 30 seconds have passed.
    /// </summary>
    public TimeSpan RetryAfter { get; }
    public RateLimitException(TimeSpan retryAfter, string message) : base(message)
        => RetryAfter = retryAfter;
}

/// <summary>
/// Thrown when the provider rejects the model's own tool call as unparseable (e.g. Groq
/// <c>tool_use_failed</c>); usually transient, so the session retries the turn.
/// </summary>
public sealed class ToolCallGenerationException : Exception
{
    public ToolCallGenerationException(string message) : base(message)
    {
    }
}
