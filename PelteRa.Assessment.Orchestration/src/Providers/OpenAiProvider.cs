using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>
/// OpenAI-compatible chat-completions provider. One implementation covers the whole capability
/// gradient in §18.3: full tier-1 tool calling on OpenAI/Groq/OpenRouter, lower tiers on local
/// servers. It speaks the raw wire API because working against the versionless
/// chat-completions surface (no Assistants/Responses state machine) is exactly what a
/// provider-agnostic engine wants, per the §18.0/§18.11 decision to abstract at this layer.
/// </summary>
public sealed class OpenAiProvider : ILLMProvider
{
    private readonly string m_apiKey;
    private readonly string m_model;
    private readonly string m_endpoint;
    private readonly HttpClient m_http;

    /// <summary>
    /// When no HttpClient is supplied, one is created with a 10-minute timeout. A supplied client
    /// keeps its own timeout and handler settings.
    /// </summary>
    public OpenAiProvider(string apiKey, string model = "gpt-5.6", string? baseUrl = null, HttpClient? httpClient = null)
    {
        m_apiKey = apiKey;
        m_model = model;
        m_endpoint = NormalizeEndpoint(baseUrl);
        m_http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public string Name => "openai";

    public ProviderCapabilities Capabilities => ModelCapabilities.For(
        ModelCatalog.HostKey(ProviderKind.OpenAi, m_endpoint), m_model);

    /// <summary>
    /// Accepts several server conventions, normalizing to the chat-completions URL:
    /// a full /chat/completions URL as-is; an explicit ?query (e.g. an Azure
    /// api-version) is a full URL too; a versioned root (.../v1, .../api/v1) or a bare host
    /// gets /chat/completions appended; any other path is taken as a full URL.
    /// </summary>
    public static string NormalizeEndpoint(string? baseUrl)
    {
        var url = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();
        // A query string marks the URL as complete. It is returned before any trailing-slash
        // trimming, so the query stays exactly as given.
        if (url.Contains('?'))
        {
            return url;
        }

        var trimmed = url.TrimEnd('/');
        if (trimmed.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            var path = uri.AbsolutePath.TrimEnd('/');
            if (path.Length != 0 && !Regex.IsMatch(path, @"/v\d+$", RegexOptions.IgnoreCase))
            {
                return trimmed;
            }
        }

        return trimmed + "/chat/completions";
    }

    private const string DefaultBaseUrl = "https://api.openai.com/v1";

    public async Task<AssistantTurn> CompleteAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolSpec> tools,
        CancellationToken cancellationToken = default)
    {
        // A model whose PDF support is unknown (null) is treated as not supporting PDFs, so PDF
        // attachments are left out.
        var json = BuildRequestJson(messages, tools, m_model, allowPdf: Capabilities.NativePdf ?? false);
        using var request = new HttpRequestMessage(HttpMethod.Post, m_endpoint);
        request.Headers.Add("Authorization", "Bearer " + m_apiKey);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await m_http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new RateLimitException(RetryAfter(response.Headers, body), "OpenAI rate limit (429): " + body);
        }
        // The tool_use_failed check must come before the generic failure below. Otherwise the
        // separate exception type for a bad tool call would never be thrown.
        if (response.StatusCode == HttpStatusCode.BadRequest && body.Contains("tool_use_failed", StringComparison.Ordinal))
        {
            throw new ToolCallGenerationException("Provider could not parse the model's tool call: " + body);
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"OpenAI request failed ({(int)response.StatusCode}): {body}");
        }

        // MergeQuota always returns a usage object, even when the body had no usage. Rate-limit
        // header fields may still fill it in.
        var turn = ParseResponseJson(body);
        return turn with { Usage = MergeQuota(turn.Usage, response.Headers) };
    }

    /// <summary>
    /// The streaming form of the round-trip (multi-engine-subjects-design.md §11.7): the SSE
    /// body is read line by line, text deltas are reported as they arrive, and the pieces are
    /// assembled into the same turn shape the buffered path returns.
    /// </summary>
    public async Task<AssistantTurn> CompleteStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolSpec> tools,
        IProgress<string>? onTextDelta,
        CancellationToken cancellationToken = default)
    {
        var json = BuildRequestJson(messages, tools, m_model, stream: true, allowPdf: Capabilities.NativePdf ?? false);
        using var request = new HttpRequestMessage(HttpMethod.Post, m_endpoint);
        request.Headers.Add("Authorization", "Bearer " + m_apiKey);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // No read timeout: thinking models can sit minutes before the first token, and the
        // gateway's own idle close (GW_TIMEOUT) is the authority on silence - a client guess
        // shorter than the gateway's would manufacture exactly the cut this path exists to
        // eliminate. The HttpClient's response-headers wait stays bounded.
        using var response = await m_http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var limited = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new RateLimitException(RetryAfter(response.Headers, limited), "OpenAI rate limit (429): " + limited);
        }
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.BadRequest && err.Contains("tool_use_failed", StringComparison.Ordinal))
            {
                throw new ToolCallGenerationException("Provider could not parse the model's tool call: " + err);
            }
            throw new HttpRequestException($"OpenAI request failed ({(int)response.StatusCode}): {err}");
        }

        var text = new StringBuilder();
        var reasoning = new StringBuilder();
        // Tool-call fragments are keyed by their stream index, and the sorted map returns the
        // finished calls in index order. A fragment without an index is counted as index 0.
        var toolCalls = new SortedDictionary<int, (string Id, string Name, StringBuilder Args)>();
        int? inputTokens = null, outputTokens = null;
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) is not null)
        {
            // Cancellation is checked once per line, so a stream that has stopped sending lines is
            // not interrupted until the next line arrives.
            cancellationToken.ThrowIfCancellationRequested();
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }
            // The first five characters are the "data:" prefix. Trimming then allows the payload
            // to be sent with or without a space after the colon.
            var data = line[5..].Trim();
            if (data.Length == 0)
            {
                continue;
            }
            // "[DONE]" ends the stream. Any lines after it are never read.
            if (data == "[DONE]")
            {
                break;
            }
            JsonObject chunk;
            try
            {
                chunk = JsonNode.Parse(data)!.AsObject();
            }
            catch
            {
                continue; // a keepalive or non-JSON line mid-stream is not fatal
            }
            if (chunk["usage"] is JsonObject usage)
            {
                // Usage may come in a late chunk or be repeated. A chunk that leaves out a field
                // keeps the value seen earlier instead of clearing it.
                inputTokens = (int?)usage["prompt_tokens"] ?? inputTokens;
                outputTokens = (int?)usage["completion_tokens"] ?? outputTokens;
            }
            if (chunk["choices"] is not JsonArray { Count: > 0 } choices
                || choices[0]?["delta"] is not JsonObject delta)
            {
                continue;
            }
            var content = delta["content"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(content))
            {
                text.Append(content);
                // Each non-empty text delta is reported as soon as it arrives. Reasoning and
                // tool-call fragments are not reported this way.
                onTextDelta?.Report(content);
            }
            // Servers use either "reasoning_content" or "reasoning" for the thinking text. The
            // first one present wins.
            var reasoningDelta = delta["reasoning_content"]?.GetValue<string>()
                                 ?? delta["reasoning"]?.GetValue<string>();
            if (reasoningDelta is not null)
            {
                reasoning.Append(reasoningDelta);
            }
            if (delta["tool_calls"] is JsonArray deltaCalls)
            {
                foreach (var node in deltaCalls)
                {
                    if (node is not JsonObject call)
                    {
                        continue;
                    }
                    var index = (int?)call["index"] ?? 0;
                    if (!toolCalls.TryGetValue(index, out var acc))
                    {
                        acc = (string.Empty, string.Empty, new StringBuilder());
                    }
                    // id/name ride only the fragment where they are introduced; later
                    // fragments repeat partial name text and must not overwrite the first.
                    var id = call["id"]?.GetValue<string>();
                    var name = call["function"]?["name"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(id) && acc.Id.Length == 0)
                    {
                        acc.Id = id;
                    }
                    if (!string.IsNullOrEmpty(name) && acc.Name.Length == 0)
                    {
                        acc.Name = name;
                    }
                    var args = call["function"]?["arguments"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(args))
                    {
                        acc.Args.Append(args);
                    }
                    // The accumulator is a value tuple, so the Id and Name set above change only
                    // the local copy. Writing it back here is what keeps them.
                    toolCalls[index] = acc;
                }
            }
        }

        var finalContent = text.Length > 0 ? text.ToString() : null;
        var finalReasoning = reasoning.Length > 0 ? reasoning.ToString() : null;
        // <think> extraction runs only when no separate reasoning lane was streamed. Only the
        // first <think>...</think> block is lifted out.
        if (finalReasoning is null && finalContent is not null)
        {
            var m = Regex.Match(finalContent, @"<think>(.*?)</think>", RegexOptions.Singleline);
            if (m.Success)
            {
                finalReasoning = m.Groups[1].Value.Trim();
                finalContent = finalContent.Remove(m.Index, m.Length).Trim();
                if (finalContent.Length == 0)
                {
                    finalContent = null;
                }
            }
        }
        var calls = new List<ToolCall>();
        foreach (var (_, acc) in toolCalls)
        {
            // A call whose arguments never arrived becomes "{}", so consumers always get parseable
            // JSON.
            calls.Add(new ToolCall(acc.Id, acc.Name, acc.Args.Length == 0 ? "{}" : acc.Args.ToString()));
        }
        // Usage is null only when no chunk reported either count.
        LlmUsage? usageOut = inputTokens is null && outputTokens is null
            ? null
            : new LlmUsage(inputTokens, outputTokens, null, null);
        var turn = new AssistantTurn(
            finalContent,
            calls,
            usageOut,
            Thinking: string.IsNullOrWhiteSpace(finalReasoning) ? null : finalReasoning);
        // Quota telemetry rides response headers regardless of body shape, so the merge the
        // buffered path gets must happen here too.
        return turn with { Usage = MergeQuota(turn.Usage, response.Headers) };
    }

    /// <summary>
    /// Proactive rate-limit telemetry (multi-engine-subjects-design.md §11.5): OpenAI-compatible
    /// endpoints report their bucket state on every success, long before a 429 lands.
    /// </summary>
    private static LlmUsage? MergeQuota(LlmUsage? body, HttpResponseHeaders headers)
    {
        return new LlmUsage(
            body?.InputTokens,
            body?.OutputTokens,
            HeaderInt(headers, "x-ratelimit-remaining-requests"),
            HeaderInt(headers, "x-ratelimit-remaining-tokens"),
            HeaderStr(headers, "x-ratelimit-reset-tokens"),
            HeaderInt(headers, "x-ratelimit-limit-tokens"),
            ParseDuration(HeaderStr(headers, "x-ratelimit-reset-tokens")));
    }

    /// <summary>
    /// The retry delay is taken from the first source that yields one: the typed Retry-After delta,
    /// the raw retry-after header read as seconds, a "retryDelay" in the body, the
    /// x-ratelimit-reset-tokens duration, and finally 5 seconds.
    /// </summary>
    private static TimeSpan RetryAfter(HttpResponseHeaders headers, string body)
    {
        if (headers.RetryAfter?.Delta is { } delta)
        {
            return delta;
        }
        if (double.TryParse(HeaderStr(headers, "retry-after"), out var secs))
        {
            return TimeSpan.FromSeconds(secs);
        }
        // Gemini's hint rides the body: {"error":{"details":[{"retryDelay":"10s"}]}}.
        var match = Regex.Match(body ?? string.Empty, "\"retryDelay\"\\s*:\\s*\"([\\d.]+)s\"");
        // A body containing "retryDelay":"10s" gives a 10-second delay.
        if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fromBody))
        {
            return TimeSpan.FromSeconds(fromBody);
        }
        return ParseDuration(HeaderStr(headers, "x-ratelimit-reset-tokens")) ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Go-style durations as OpenAI-compatible bucket_reset headers use them: "20s", "1m30s",
    /// "120ms", "0.5s" - empty or unit-less input is null (a missing
    /// header is "absent", never "zero").
    /// </summary>
    public static TimeSpan? ParseDuration(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }
        // Units found in the string are added together. "1m30s" gives 60 + 30 = 90 seconds, and
        // "120ms" gives 0.12 seconds.
        double total = 0;
        bool matched = false;
        // "ms" before "m" and "s": the single-letter matches would otherwise eat
        // the milliseconds from under the longer unit.
        var ms = Regex.Match(s, @"([\d.]+)ms");
        if (ms.Success)
        {
            total += double.Parse(ms.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0;
            matched = true;
        }
        // The lookahead stops the minutes pattern from matching the "m" of "ms".
        var minutes = Regex.Match(s, @"([\d.]+)m(?!s)");
        if (minutes.Success)
        {
            total += double.Parse(minutes.Groups[1].Value, CultureInfo.InvariantCulture) * 60.0;
            matched = true;
        }
        // The digits must sit directly before the "s", so the "s" in "ms" cannot match here
        // because an "m" comes before it.
        var seconds = Regex.Match(s, @"([\d.]+)s");
        if (seconds.Success)
        {
            total += double.Parse(seconds.Groups[1].Value, CultureInfo.InvariantCulture);
            matched = true;
        }
        // A string with no recognised unit returns null rather than zero.
        return matched ? TimeSpan.FromSeconds(total) : null;
    }

    /// <summary>
    /// Returns null when the header is absent or its first value is not an integer.
    /// </summary>
    private static int? HeaderInt(HttpResponseHeaders h, string name)
        => h.TryGetValues(name, out var vals) && int.TryParse(vals.FirstOrDefault(), out var n) ? n : null;

    private static string? HeaderStr(HttpResponseHeaders h, string name)
        => h.TryGetValues(name, out var vals) ? vals.FirstOrDefault() : null;

    public static string BuildRequestJson(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolSpec> tools,
        string model,
        bool stream = false,
        bool allowPdf = true)
    {
        var msgs = new JsonArray();
        foreach (var m in messages)
        {
            switch (m.Role)
            {
                case ChatRole.System:
                    msgs.Add(new JsonObject { ["role"] = "system", ["content"] = m.Text });
                    break;
                case ChatRole.User:
                    // The multipart array form is used only when there are attachments. Otherwise
                    // content stays a plain string.
                    if (m.Attachments is { Count: > 0 } atts)
                    {
                        // Multipart user turn: the text and the native attachment parts (§18.4),
                        // the same image_url shape the orchestration vision driver emits.
                        var parts = new JsonArray();
                        if (!string.IsNullOrEmpty(m.Text))
                        {
                            parts.Add(new JsonObject { ["type"] = "text", ["text"] = m.Text });
                        }
                        foreach (var att in atts)
                        {
                            // Capability guard second line (model-capability-registry-design.md §5.4):
                            // the orchestrator drops unsupported carriers up front, this hop also
                            // stops a non-PDF model choking on an application/pdf it can only reject.
                            if (!allowPdf
                                && string.Equals(att.MediaType, "application/pdf", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            // Every attachment that is kept, including a PDF, is sent as an
                            // image_url part whose URL is a base64 data URL.
                            parts.Add(new JsonObject
                            {
                                ["type"] = "image_url",
                                ["image_url"] = new JsonObject
                                {
                                    ["url"] = $"data:{att.MediaType};base64,{att.Base64Data}",
                                },
                            });
                        }
                        msgs.Add(new JsonObject { ["role"] = "user", ["content"] = parts });
                    }
                    else
                    {
                        msgs.Add(new JsonObject { ["role"] = "user", ["content"] = m.Text });
                    }
                    break;
                case ChatRole.Tool:
                    msgs.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = m.ToolCallId, ["content"] = m.Text });
                    break;
                case ChatRole.Assistant:
                    var assistant = new JsonObject { ["role"] = "assistant", ["content"] = m.Text };
                    // The tool_calls key is added only when there is at least one call, so plain
                    // assistant turns carry no empty array.
                    if (m.ToolCalls is { Count: > 0 })
                    {
                        var calls = new JsonArray();
                        foreach (var call in m.ToolCalls)
                        {
                            calls.Add(new JsonObject
                            {
                                ["id"] = call.Id,
                                ["type"] = "function",
                                ["function"] = new JsonObject { ["name"] = call.Name, ["arguments"] = call.ArgumentsJson },
                            });
                        }
                        assistant["tool_calls"] = calls;
                    }
                    msgs.Add(assistant);
                    break;
            }
        }

        // "stream" is set only for streaming requests, and "tools" only when at least one tool is
        // given.
        var request = new JsonObject { ["model"] = model, ["messages"] = msgs };
        if (stream)
        {
            request["stream"] = true;
        }
        if (tools.Count > 0)
        {
            var toolArr = new JsonArray();
            foreach (var t in tools)
            {
                toolArr.Add(new JsonObject
                {
                    ["type"] = "function",
                    ["function"] = new JsonObject
                    {
                        ["name"] = t.Name,
                        ["description"] = t.Description,
                        ["parameters"] = JsonNode.Parse(t.ParametersSchema),
                    },
                });
            }
            request["tools"] = toolArr;
        }

        return request.ToJsonString();
    }

    public static AssistantTurn ParseResponseJson(string json)
    {
        var root = JsonNode.Parse(json)!.AsObject();
        // Only the first choice is read. A body without choices or a message throws here.
        var message = root["choices"]!.AsArray()[0]!.AsObject()["message"]!.AsObject();
        var content = message["content"]?.GetValue<string>();
        var reasoning = message["reasoning_content"]?.GetValue<string>()
                        ?? message["reasoning"]?.GetValue<string>();
        // Local servers often inline thinking as <think> tags inside content; lift it out so it
        // lands in the reasoning lane instead of the user-facing answer.
        if (reasoning is null && content is not null)
        {
            var m = Regex.Match(content, @"<think>(.*?)</think>", RegexOptions.Singleline);
            if (m.Success)
            {
                reasoning = m.Groups[1].Value.Trim();
                content = content.Remove(m.Index, m.Length).Trim();
                if (content.Length == 0)
                {
                    content = null;
                }
            }
        }
        var calls = new List<ToolCall>();
        if (message["tool_calls"] is JsonArray toolCalls)
        {
            foreach (var node in toolCalls)
            {
                // In the buffered response each tool call must carry id, function.name and
                // function.arguments. A missing one throws.
                var fn = node!["function"]!.AsObject();
                calls.Add(new ToolCall(
                    node["id"]!.GetValue<string>(),
                    fn["name"]!.GetValue<string>(),
                    fn["arguments"]!.GetValue<string>()));
            }
        }

        LlmUsage? usage = null;
        if (root["usage"] is JsonObject u)
        {
            // Either token count may be null when the server leaves it out.
            usage = new LlmUsage((int?)u["prompt_tokens"], (int?)u["completion_tokens"]);
        }

        return new AssistantTurn(
            content,
            calls,
            usage,
            Thinking: string.IsNullOrWhiteSpace(reasoning) ? null : reasoning);
    }
}
