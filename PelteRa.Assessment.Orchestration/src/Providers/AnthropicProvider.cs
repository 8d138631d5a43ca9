/*
 * Sends chat conversations to the Anthropic Messages API and turns each reply into an
 * AssistantTurn, either from one JSON response or from a server-sent event stream. CompleteAsync
 * and CompleteStreamingAsync both build the body with BuildRequestJson. Both turn a 429 into
 * RateLimitException with a wait time and any other failure into HttpRequestException, then
 * replace usage with MergeQuota's mix of body token counts and quota headers. BuildRequestJson
 * merges system messages into one field, groups consecutive tool results into one user message,
 * and replays stored reasoning blocks ahead of assistant text. Reply parsing gathers text,
 * thinking, tool calls and web-search sources, and AppendSources adds those sources as a footnote.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>
/// Anthropic Messages API provider. Tool calls are represented as <c>tool_use</c> content blocks; tool
/// results are sent as user messages containing <c>tool_result</c> blocks.
/// </summary>
public sealed class AnthropicProvider : ILLMProvider
{
    /// <summary>Messages API address; settable so a stand-in can answer in its place.</summary>
    public static string Endpoint { get; set; } = "https://api.anthropic.com/v1/messages";
    private const string ApiVersion = "2023-06-01";

    /// <summary>
    /// Sent as the x-api-key header on every request, streaming or not.
    /// </summary>
    private readonly string m_apiKey;
    private readonly string m_model;
    private readonly int m_maxTokens;
    private readonly HttpClient m_http;
    /// <summary>
    /// Zero or less leaves thinking out of the request body; any positive value turns it on, and
    /// only models before the 4.6 line receive the number itself as budget_tokens.
    /// </summary>
    private readonly int m_thinkingBudget;
    private readonly bool m_webSearch;
    /// <summary>
    /// Always positive after construction, so the web_search tool entry never carries a zero or
    /// negative max_uses.
    /// </summary>
    private readonly int m_webSearchMaxUses;

    public AnthropicProvider(string apiKey, string model = "claude-opus-5", int maxTokens = 16384,
        HttpClient? httpClient = null, int thinkingBudgetTokens = 0, bool webSearch = false,
        int webSearchMaxUses = 5)
    {
        m_apiKey = apiKey;
        m_model = model;
        m_maxTokens = maxTokens;
        m_thinkingBudget = thinkingBudgetTokens;
        m_webSearch = webSearch;
        // Non-positive values fall back to 5, e.g. 0 or -3 both give 5.
        m_webSearchMaxUses = webSearchMaxUses > 0 ? webSearchMaxUses : 5;
        // Without a supplied client, one is created here with a ten-minute timeout; a supplied
        // client keeps its own timeout and settings.
        m_http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public string Name => "anthropic";
    /// <summary>
    /// Looked up on each access from the fixed provider key and the configured model.
    /// </summary>
    public ProviderCapabilities Capabilities => ModelCapabilities.For("anthropic", m_model);

    public async Task<AssistantTurn> CompleteAsync(IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolSpec>? tools, CancellationToken cancellationToken = default)
    {
        // stream is false, so the whole reply arrives as one JSON document for ParseResponseJson.
        var json = BuildRequestJson(messages, tools, m_model, m_maxTokens, m_thinkingBudget,
            stream: false, webSearch: m_webSearch, webSearchMaxUses: m_webSearchMaxUses);
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        request.Headers.Add("x-api-key", m_apiKey);
        request.Headers.Add("anthropic-version", ApiVersion);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await m_http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so both error paths can include the server's
        // response text in their messages.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Wait time comes from the typed Retry-After delta first, then the raw header parsed
            // as whole seconds, then 5 seconds. A Retry-After given as a date has no delta and
            // fails int parsing, so it ends up as 5 seconds.
            var delta = response.Headers.RetryAfter?.Delta;
            var wait = delta.HasValue ? delta.Value
                : int.TryParse(HeaderStr(response.Headers, "retry-after"), out var s) ? TimeSpan.FromSeconds(s)
                : TimeSpan.FromSeconds(5);
            throw new RateLimitException(wait, "Anthropic rate limit (429): " + responseText);
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Anthropic request failed ({(int)response.StatusCode}): {responseText}");
        }

        // MergeQuota always builds a new usage record, so the returned turn carries header quota
        // numbers even when the body had no usage object.
        var turn = ParseResponseJson(responseText);
        // Quota numbers from the response headers, merged with any body-derived token counts.
        return turn with { Usage = MergeQuota(turn.Usage, response.Headers) };
    }

    /// <summary>Combines body usage with Anthropic's per-request quota headers.</summary>
    private static LlmUsage? MergeQuota(LlmUsage? body, HttpResponseHeaders headers) =>
        new(body?.InputTokens, body?.OutputTokens,
            HeaderInt(headers, "anthropic-ratelimit-requests-remaining"),
            HeaderInt(headers, "anthropic-ratelimit-tokens-remaining"),
            HeaderStr(headers, "anthropic-ratelimit-tokens-reset"));

    /// <summary>
    /// Takes only the first header value; a missing header or a non-integer first value gives null.
    /// </summary>
    private static int? HeaderInt(HttpResponseHeaders h, string name) =>
        h.TryGetValues(name, out var v) && int.TryParse(v.FirstOrDefault(), out var n) ? n : null;

    /// <summary>
    /// Used for retry-after and for the token reset value, which is kept as raw text rather than
    /// parsed.
    /// </summary>
    private static string? HeaderStr(HttpResponseHeaders h, string name) =>
        h.TryGetValues(name, out var v) ? v.FirstOrDefault() : null;

    /// <summary>Accumulates one streamed content block until it stops.</summary>
    private sealed class BlockAcc
    {
        /// <summary>
        /// Stays empty until a content_block_start supplies a type; blocks left with an empty or
        /// unknown type are skipped when the turn is assembled.
        /// </summary>
        public string Type = "";
        public string? Id;
        public string? Name;
        /// <summary>
        /// Deltas are appended in arrival order; Json holds partial tool input fragments that only
        /// form complete JSON once every fragment has arrived.
        /// </summary>
        public readonly StringBuilder Text = new();
        public readonly StringBuilder Json = new();
        public readonly StringBuilder Thinking = new();
        /// <summary>
        /// Built by concatenating every signature_delta fragment; stays null if none arrived.
        /// </summary>
        public string? Signature;
        /// <summary>
        /// Taken whole from the block start event, since redacted blocks receive no deltas here.
        /// </summary>
        public string? RedactedData;
    }

    public async Task<AssistantTurn> CompleteStreamingAsync(IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolSpec>? tools,
        IProgress<string> onTextDelta, CancellationToken cancellationToken = default)
    {
        var json = BuildRequestJson(messages, tools, m_model, m_maxTokens, m_thinkingBudget,
            stream: true, webSearch: m_webSearch, webSearchMaxUses: m_webSearchMaxUses);
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        request.Headers.Add("x-api-key", m_apiKey);
        request.Headers.Add("anthropic-version", ApiVersion);

        // ResponseHeadersRead returns once headers arrive, so events can be read while the body is
        // still streaming; on failure the body is read in full for the error message.
        using var response = await m_http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var delta = response.Headers.RetryAfter?.Delta;
            var wait = delta.HasValue ? delta.Value
                : int.TryParse(HeaderStr(response.Headers, "retry-after"), out var s) ? TimeSpan.FromSeconds(s)
                : TimeSpan.FromSeconds(5);
            throw new RateLimitException(wait, "Anthropic rate limit (429): " + body);
        }
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new HttpRequestException($"Anthropic request failed ({(int)response.StatusCode}): {body}");
        }

        // Keyed by block index so assembly follows index order even if events for different blocks
        // interleave.
        var blocks = new SortedDictionary<int, BlockAcc>();
        // Web-search results are collected and surfaced as a Sources footnote on the grounded text.
        var sources = new List<(string Title, string Url)>();
        int? inputTokens = null, outputTokens = null;
        // Fallback index for events that carry none; -1 until the first block start.
        var currentIndex = -1;
        using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        using (var reader = new StreamReader(stream))
        {
            // Each event's JSON sits on a "data:" line; event-name lines, blank lines and anything
            // else are skipped.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                // Drops the five-character "data:" prefix and trims the space that usually follows
                // it.
                var payload = line.Substring(5).Trim();
                if (payload.Length == 0) continue;
                JsonNode? node;
                // Payloads that do not parse as a JSON object, including arrays, are skipped and
                // reading continues.
                try { node = JsonNode.Parse(payload)!.AsObject(); } catch { continue; }
                var type = node!["type"]?.GetValue<string>();
                switch (type)
                {
                    case "message_start":
                        // Input tokens appear only in message_start; output tokens arrive later in
                        // message_delta.
                        inputTokens = (int?)node["message"]?["usage"]?["input_tokens"];
                        break;
                    case "content_block_start":
                        // A repeated start for the same index replaces the earlier accumulator
                        // with a fresh one.
                        currentIndex = (int?)node["index"] ?? currentIndex;
                        var block = new BlockAcc();
                        if (node["content_block"] is JsonObject cb)
                        {
                            block.Type = cb["type"]?.GetValue<string>() ?? "";
                            if (block.Type == "tool_use")
                            {
                                block.Id = cb["id"]?.GetValue<string>();
                                block.Name = cb["name"]?.GetValue<string>();
                            }
                            else if (block.Type == "redacted_thinking")
                            {
                                block.RedactedData = cb["data"]?.GetValue<string>();
                            }
                            else if (block.Type == "web_search_tool_result")
                            {
                                // Search results arrive whole in the block start event, so sources
                                // are gathered here rather than from deltas.
                                CollectSearchResults(cb["content"], sources);
                            }
                        }
                        blocks[currentIndex] = block;
                        break;
                    case "content_block_delta":
                    case "content_block_stop":
                        // Events for an unseen index get an empty accumulator so they do not
                        // throw; that block keeps an empty type and is dropped at assembly. A stop
                        // event has no delta, so the inner switch does nothing for it.
                        var idx = (int?)node["index"] ?? currentIndex;
                        if (!blocks.TryGetValue(idx, out var target))
                        {
                            target = new BlockAcc();
                            blocks[idx] = target;
                        }
                        var delta = node["delta"] as JsonObject;
                        switch (delta?["type"]?.GetValue<string>())
                        {
                            case "text_delta":
                                var t = delta["text"]?.GetValue<string>() ?? string.Empty;
                                if (t.Length > 0)
                                {
                                    target.Text.Append(t);
                                    // Only text deltas are reported as they arrive; thinking,
                                    // signature and tool input fragments are not.
                                    onTextDelta.Report(t);
                                }
                                break;
                            case "input_json_delta":
                                target.Json.Append(delta["partial_json"]?.GetValue<string>() ?? string.Empty);
                                break;
                            case "thinking_delta":
                                target.Thinking.Append(delta["thinking"]?.GetValue<string>() ?? string.Empty);
                                break;
                            case "signature_delta":
                                target.Signature = (target.Signature ?? string.Empty)
                                    + (delta["signature"]?.GetValue<string>() ?? string.Empty);
                                break;
                        }
                        break;
                    case "message_delta":
                        // A later count replaces an earlier one, and an event without usage keeps
                        // the last value seen.
                        outputTokens = (int?)node["usage"]?["output_tokens"] ?? outputTokens;
                        break;
                    case "error":
                        // An error event inside a successful stream becomes an
                        // HttpRequestException carrying the raw payload.
                        throw new HttpRequestException("Anthropic stream error: " + payload);
                }
            }
        }

        var text = new StringBuilder();
        var thinking = new StringBuilder();
        var toolCalls = new List<ToolCall>();
        // Verbatim reasoning blocks (thinking + signature, or redacted_thinking), to be replayed
        // unchanged on the next request — see AssistantTurn.ReasoningBlocksJson.
        var reasoningBlocks = new JsonArray();
        // Text from every text block is joined with no separator between blocks.
        foreach (var b in blocks.Values)
        {
            switch (b.Type)
            {
                case "text":
                    text.Append(b.Text);
                    break;
                case "tool_use":
                    toolCalls.Add(new ToolCall(b.Id ?? string.Empty, b.Name ?? string.Empty,
                        b.Json.Length == 0 ? "{}" : b.Json.ToString()));
                    break;
                case "thinking":
                    thinking.Append(b.Thinking);
                    reasoningBlocks.Add(new JsonObject
                    {
                        ["type"] = "thinking",
                        ["thinking"] = b.Thinking.ToString(),
                        ["signature"] = b.Signature ?? string.Empty
                    });
                    break;
                case "redacted_thinking":
                    reasoningBlocks.Add(new JsonObject
                    {
                        ["type"] = "redacted_thinking",
                        ["data"] = b.RedactedData ?? string.Empty
                    });
                    break;
            }
        }
        // In the streaming path sources come only from web_search_tool_result blocks;
        // AppendSources adds nothing when there is no text.
        AppendSources(text, sources);
        // Usage is null when neither count was seen; MergeQuota still wraps the header quota
        // numbers around it.
        LlmUsage? usage = (inputTokens.HasValue || outputTokens.HasValue)
            ? new LlmUsage(inputTokens, outputTokens) : null;
        var turn = new AssistantTurn(text.Length == 0 ? null : text.ToString(), toolCalls, usage,
            thinking.Length == 0 ? null : thinking.ToString(),
            reasoningBlocks.Count == 0 ? null : reasoningBlocks.ToJsonString());
        return turn with { Usage = MergeQuota(turn.Usage, response.Headers) };
    }

    public static string BuildRequestJson(IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolSpec>? tools, string model, int maxTokens, int thinkingBudget = 0, bool stream = false,
        bool webSearch = false, int webSearchMaxUses = 5)
    {
        // Every system message is joined with a blank line into the single top-level system field,
        // so its position in the conversation is lost.
        var system = string.Join("\n\n", messages.Where(m => m.Role == ChatRole.System).Select(m => m.Text));
        var convo = messages.Where(m => m.Role != ChatRole.System).ToList();
        var arr = new JsonArray();
        // The counter advances inside each branch, because the tool branch may consume several
        // messages at once.
        for (var i = 0; i < convo.Count;)
        {
            var m = convo[i];
            if (m.Role == ChatRole.Tool)
            {
                var results = new JsonArray();
                // Consecutive tool messages become one user message of tool_result blocks;
                // assistant, tool, tool, user becomes assistant, user with two results, user.
                while (i < convo.Count && convo[i].Role == ChatRole.Tool)
                {
                    results.Add(new JsonObject
                    {
                        ["type"] = "tool_result",
                        ["tool_use_id"] = convo[i].ToolCallId,
                        ["content"] = convo[i].Text
                    });
                    i++;
                }
                arr.Add(new JsonObject { ["role"] = "user", ["content"] = results });
            }
            else if (m.Role == ChatRole.User)
            {
                var ua = m.Attachments;
                // With attachments the content becomes an array: the text block first, if there is
                // text, then one block per attachment.
                if (ua != null && ua.Count > 0)
                {
                    var content = new JsonArray();
                    if (!string.IsNullOrEmpty(m.Text))
                    {
                        content.Add(new JsonObject { ["type"] = "text", ["text"] = m.Text });
                    }
                    foreach (var att in ua)
                    {
                        content.Add(new JsonObject
                        {
                            ["type"] = att.MediaType == "application/pdf" ? "document" : "image",
                            ["source"] = new JsonObject
                            {
                                ["type"] = "base64",
                                ["media_type"] = att.MediaType,
                                ["data"] = att.Base64Data
                            }
                        });
                    }
                    arr.Add(new JsonObject { ["role"] = "user", ["content"] = content });
                }
                else
                {
                    // Without attachments the content is a plain string, even when the text is
                    // empty.
                    arr.Add(new JsonObject { ["role"] = "user", ["content"] = m.Text });
                }
                i++;
            }
            else
            {
                // Any role that is not system, tool or user is sent as assistant.
                var content = new JsonArray();
                // Replay verbatim reasoning blocks first (thinking + signature), unchanged.
                if (!string.IsNullOrEmpty(m.ReasoningBlocksJson))
                {
                    try
                    {
                        foreach (var block in JsonNode.Parse(m.ReasoningBlocksJson!)!.AsArray())
                        {
                            // DeepClone is needed because a JsonNode can belong to only one
                            // parent, so the parsed nodes cannot be shared with the new array.
                            if (block is not null) content.Add(block.DeepClone());
                        }
                    }
                    catch
                    {
                        // Malformed stored blocks are dropped rather than corrupting the request.
                    }
                }
                // Assistant content order is reasoning blocks, then text, then tool_use blocks.
                if (!string.IsNullOrEmpty(m.Text))
                {
                    content.Add(new JsonObject { ["type"] = "text", ["text"] = m.Text });
                }
                if (m.ToolCalls is not null)
                {
                    foreach (var c in m.ToolCalls)
                    {
                        content.Add(new JsonObject
                        {
                            ["type"] = "tool_use",
                            ["id"] = c.Id,
                            ["name"] = c.Name,
                            ["input"] = JsonNode.Parse(string.IsNullOrWhiteSpace(c.ArgumentsJson) ? "{}" : c.ArgumentsJson)
                        });
                    }
                }
                arr.Add(new JsonObject { ["role"] = "assistant", ["content"] = content });
                i++;
            }
        }

        var body = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = maxTokens,
            ["messages"] = arr
        };
        // An empty joined system string leaves the field out entirely.
        if (!string.IsNullOrEmpty(system)) body["system"] = system;
        if (stream) body["stream"] = true;
        // Thinking: 4.6-line models use the adaptive mode (the model decides the depth);
        // older models use the enabled mode with an explicit token budget.
        if (thinkingBudget > 0)
        {
            // In adaptive mode the budget value only decides whether thinking is on; its size is
            // not sent.
            body["thinking"] = ModelCapabilities.IsClaude46OrNewer(model)
                ? new JsonObject { ["type"] = "adaptive" }
                : new JsonObject { ["type"] = "enabled", ["budget_tokens"] = thinkingBudget };
        }
        // A tools array is sent when there are caller tools or web search is on; otherwise the
        // body has no tools key.
        if ((tools?.Count ?? 0) > 0 || webSearch)
        {
            var tarr = new JsonArray();
            foreach (var t in tools ?? Array.Empty<ToolSpec>())
            {
                tarr.Add(new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["input_schema"] = JsonNode.Parse(t.ParametersSchema)
                });
            }
            if (webSearch)
            {
                // Provider-native server tool: the newer tool version on the 4.6 line, the older
                // one otherwise.
                tarr.Add(new JsonObject
                {
                    ["type"] = ModelCapabilities.IsClaude46OrNewer(model) ? "web_search_20260209" : "web_search_20250305",
                    ["name"] = "web_search",
                    ["max_uses"] = webSearchMaxUses
                });
            }
            body["tools"] = tarr;
        }
        return body.ToJsonString();
    }

    public static AssistantTurn ParseResponseJson(string json)
    {
        // Unlike the streaming reader, a body that is not a JSON object or lacks a content array
        // makes this throw.
        var root = (JsonObject)JsonNode.Parse(json)!;
        var content = root["content"]!.AsArray();
        var text = new StringBuilder();
        var thinking = new StringBuilder();
        var toolCalls = new List<ToolCall>();
        // Verbatim reasoning blocks in content order, replayed unchanged on the next request.
        var reasoningBlocks = new JsonArray();
        var sources = new List<(string Title, string Url)>();

        foreach (var block in content)
        {
            // Every block must carry a type; types not handled below are ignored.
            var type = block!["type"]!.GetValue<string>();
            if (type == "text")
            {
                text.Append(block["text"]!.GetValue<string>());
                // Citations on text blocks add to the same source list as search result blocks.
                CollectCitations(block["citations"], sources);
            }
            else if (type == "web_search_tool_result")
            {
                CollectSearchResults(block["content"], sources);
            }
            else if (type == "thinking")
            {
                thinking.Append(block["thinking"]?.GetValue<string>());
                // The whole block is cloned, signature included, so it can be replayed unchanged.
                reasoningBlocks.Add(block.DeepClone());
            }
            else if (type == "redacted_thinking")
            {
                reasoningBlocks.Add(block.DeepClone());
            }
            else if (type == "tool_use")
            {
                toolCalls.Add(new ToolCall(
                    block["id"]!.GetValue<string>(),
                    block["name"]!.GetValue<string>(),
                    block["input"]!.ToJsonString()));
            }
        }
        AppendSources(text, sources);

        LlmUsage? usage = null;
        // Usage stays null when the body has no usage object.
        if (root["usage"] is JsonObject u)
        {
            usage = new LlmUsage(
                (int?)u["input_tokens"],
                (int?)u["output_tokens"]);
        }

        return new AssistantTurn(
            text.Length == 0 ? null : text.ToString(),
            toolCalls,
            usage,
            thinking.Length == 0 ? null : thinking.ToString(),
            reasoningBlocks.Count == 0 ? null : reasoningBlocks.ToJsonString());
    }

    /// <summary>Collects citation sources ({title,url}) from a grounded text block.</summary>
    private static void CollectCitations(JsonNode? citations, List<(string Title, string Url)> sink)
    {
        // Anything other than an array, including null, adds no sources.
        if (citations is not JsonArray arr) return;
        foreach (var c in arr)
        {
            AddSource(sink, c?["title"]?.GetValue<string>(), c?["url"]?.GetValue<string>());
        }
    }

    /// <summary>
    /// Collects sources ({title,url}) from a web_search_tool_result block's content; content that
    /// is not an array of results is skipped.
    /// </summary>
    private static void CollectSearchResults(JsonNode? results, List<(string Title, string Url)> sink)
    {
        if (results is not JsonArray arr) return;
        foreach (var r in arr)
        {
            AddSource(sink, r?["title"]?.GetValue<string>(), r?["url"]?.GetValue<string>());
        }
    }

    private static void AddSource(List<(string Title, string Url)> sink, string? title, string? url)
    {
        // Sources are deduplicated by exact URL, so the first title seen for a URL wins; a blank
        // URL is dropped and a blank title is replaced by the URL.
        if (string.IsNullOrWhiteSpace(url) || sink.Any(s => s.Url == url)) return;
        sink.Add((string.IsNullOrWhiteSpace(title) ? url! : title!, url!));
    }

    /// <summary>Appends a deduped, capped Sources footnote to grounded text (no sources = no-op).</summary>
    private static void AppendSources(StringBuilder text, List<(string Title, string Url)> sources)
    {
        // At most ten sources are listed, in the order they were collected; twelve collected
        // sources give ten footnote lines.
        if (sources.Count == 0 || text.Length == 0) return;
        const int Cap = 10; // keep it a footnote, not a wall
        text.Append("\n\n**Sources**\n");
        foreach (var (title, url) in sources.Take(Cap))
        {
            // Each source is written as a Markdown bullet link, with the title as the link text.
            text.Append("- [").Append(title).Append("](").Append(url).Append(")\n");
        }
    }
}
