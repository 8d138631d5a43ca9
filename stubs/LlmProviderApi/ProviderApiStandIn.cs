// Stands in for the provider APIs (Anthropic Messages / OpenAI chat completions), which tests can't
// reach: a small HttpListener on 127.0.0.1. It checks each request as the API does (route, key
// header, required body fields, every tool result answering a tool call of the assistant turn
// before it) and refuses a bad one with the API's error body. A model can't be rebuilt, so the
// model's turns (text or tool call, with their token counts) are the ones the test queues; the
// stand-in frames each in the API's response format for the request's model. It keeps the request
// bodies it received.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LlmProviderApi;

public sealed class ProviderApiStandIn : IDisposable
{
    private readonly HttpListener m_listener = new();
    private readonly Queue<Turn> m_turns = new();
    private readonly bool m_anthropic;
    private int m_served;

    /// <summary>A queued model turn: a tool call, a text answer or an error status.</summary>
    private sealed record Turn(string? Text, string? ToolId, string? ToolName, string? Arguments,
                               int InputTokens, int OutputTokens, int Status = 200, string? ErrorType = null,
                               string? RetryAfter = null);

    public ProviderApiStandIn(bool anthropic)
    {
        m_anthropic = anthropic;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/v1";
        m_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        m_listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>API root, e.g. http://127.0.0.1:PORT/v1.</summary>
    public string BaseUrl { get; }

    /// <summary>Request bodies received, in order.</summary>
    public List<JsonObject> Requests { get; } = new();

    /// <summary>Queues an assistant turn holding one tool call.</summary>
    public void ReplyToolCall(string id, string name, string argumentsJson, int inputTokens = 100, int outputTokens = 10) =>
        m_turns.Enqueue(new Turn(null, id, name, argumentsJson, inputTokens, outputTokens));

    /// <summary>Queues a final text answer.</summary>
    public void ReplyText(string text, int inputTokens = 200, int outputTokens = 20) =>
        m_turns.Enqueue(new Turn(text, null, null, null, inputTokens, outputTokens));

    /// <summary>Queues an error status with the API's error body.</summary>
    public void ReplyError(int status, string type, string? retryAfter = null) =>
        m_turns.Enqueue(new Turn(null, null, null, null, 0, 0, status, type, retryAfter));

    private async Task ServeAsync()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await m_listener.GetContextAsync(); }
            catch (Exception) { return; }
            string text;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                text = await reader.ReadToEndAsync();
            }
            (int status, JsonObject body, string? retryAfter) = (500, Error("api_error", "internal error"), null);
            try { (status, body, retryAfter) = Answer(ctx.Request, text); }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException) { body = Error("api_error", ex.Message); }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            if (retryAfter is not null) ctx.Response.AddHeader("retry-after", retryAfter);
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private (int Status, JsonObject Body, string? RetryAfter) Answer(HttpListenerRequest request, string text)
    {
        string route = m_anthropic ? "/v1/messages" : "/v1/chat/completions";
        if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != route)
        {
            return (404, Error("not_found_error", $"Unknown request URL: {request.HttpMethod} {request.Url!.AbsolutePath}"), null);
        }
        // Any non-empty key passes. The value of x-api-key or of the bearer token is never
        // checked, while the real APIs answer 401 to a key they don't know.
        string? refusal = m_anthropic
            ? string.IsNullOrEmpty(request.Headers["x-api-key"]) ? "x-api-key header is required"
              : string.IsNullOrEmpty(request.Headers["anthropic-version"]) ? "anthropic-version: header is required" : null
            : request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") && auth.Length > 7 ? null
              : "You didn't provide an API key.";
        if (refusal is not null)
        {
            return (refusal.StartsWith("anthropic-version") ? 400 : 401,
                    Error(refusal.StartsWith("anthropic-version") ? "invalid_request_error" : "authentication_error", refusal), null);
        }

        JsonObject? body;
        try { body = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { body = null; }
        if (body is null)
        {
            return (400, Error("invalid_request_error", "The request body is not valid JSON."), null);
        }
        Requests.Add(body);
        if (Invalid(body) is { } problem)
        {
            return (400, Error("invalid_request_error", problem), null);
        }

        if (!m_turns.TryDequeue(out Turn? turn))
        {
            return (500, Error("api_error", "The stand-in has no model turn queued for this request."), null);
        }
        if (turn.ErrorType is not null)
        {
            return (turn.Status, Error(turn.ErrorType, turn.ErrorType), turn.RetryAfter);
        }
        if (turn.ToolName is not null && !OfferedTools(body).Contains(turn.ToolName))
        {
            return (500, Error("api_error", $"The queued turn calls '{turn.ToolName}', which the request does not offer."), null);
        }
        return (200, m_anthropic ? AnthropicMessage(turn, body) : OpenAiCompletion(turn, body), null);
    }

    /// <summary>What the API would refuse in the request body, or null when it is well formed.</summary>
    private string? Invalid(JsonObject body)
    {
        if (body["model"] is not JsonValue model || model.GetValueKind() != JsonValueKind.String)
            return "model: Field required";
        if (body["stream"] is JsonValue stream && stream.GetValueKind() == JsonValueKind.True)
            return "stream: this stand-in answers only non-streamed requests";
        if (body["messages"] is not JsonArray { Count: > 0 } messages)
            return "messages: at least one message is required";
        if (m_anthropic && (body["max_tokens"] is not JsonValue max || !max.TryGetValue(out int tokens) || tokens < 1))
            return "max_tokens: Field required";

        // The tool-call ids of the latest assistant turn; each tool result must answer one of them.
        var open = new HashSet<string>();
        // A tool call of an assistant turn that gets no result is not refused here, whereas both
        // APIs refuse a request in which the next message leaves a tool call unanswered.
        for (int i = 0; i < messages.Count; i++)
        {
            string role = (string?)messages[i]?["role"] ?? string.Empty;
            JsonNode? content = messages[i]?["content"];
            if (m_anthropic)
            {
                if (role is not ("user" or "assistant"))
                    return $"messages.{i}.role: Input should be 'user' or 'assistant'";
                var blocks = content as JsonArray ?? new JsonArray();
                foreach (JsonNode? block in blocks)
                {
                    string? type = (string?)block?["type"];
                    if (type == "tool_result" && !open.Contains((string?)block!["tool_use_id"] ?? string.Empty))
                        return $"messages.{i}: tool_result block(s) provided when previous message does not have a matching tool_use block";
                }
                open = blocks.Where(b => (string?)b?["type"] == "tool_use").Select(b => (string?)b!["id"] ?? string.Empty).ToHashSet();
            }
            else if (role == "assistant")
            {
                open = (messages[i]!["tool_calls"] as JsonArray ?? new JsonArray())
                    .Select(c => (string?)c?["id"] ?? string.Empty).ToHashSet();
            }
            else if (role == "tool")
            {
                if (!open.Contains((string?)messages[i]!["tool_call_id"] ?? string.Empty))
                    return $"messages.[{i}].tool_call_id: a message with role 'tool' must answer a tool call of the preceding assistant message";
            }
            else if (role is "system" or "user" or "developer")
            {
                open.Clear();
            }
            else
            {
                return $"messages.[{i}].role: '{role}' is not one of 'system', 'developer', 'user', 'assistant', 'tool'";
            }
        }
        return null;
    }

    private HashSet<string> OfferedTools(JsonObject body) =>
        (body["tools"] as JsonArray ?? new JsonArray())
            .Select(t => (string?)(m_anthropic ? t?["name"] : t?["function"]?["name"]) ?? string.Empty)
            .ToHashSet();

    private JsonObject AnthropicMessage(Turn turn, JsonObject request) => new()
    {
        ["id"] = $"msg_{++m_served:D4}", ["type"] = "message", ["role"] = "assistant",
        ["model"] = (string?)request["model"],
        ["content"] = turn.ToolName is not null
            ? new JsonArray(new JsonObject { ["type"] = "tool_use", ["id"] = turn.ToolId, ["name"] = turn.ToolName, ["input"] = JsonNode.Parse(turn.Arguments!) })
            : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = turn.Text }),
        ["stop_reason"] = turn.ToolName is not null ? "tool_use" : "end_turn",
        ["stop_sequence"] = null,
        ["usage"] = new JsonObject { ["input_tokens"] = turn.InputTokens, ["output_tokens"] = turn.OutputTokens },
    };

    private JsonObject OpenAiCompletion(Turn turn, JsonObject request)
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = turn.Text };
        if (turn.ToolName is not null)
        {
            message["tool_calls"] = new JsonArray(new JsonObject
            {
                ["id"] = turn.ToolId, ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = turn.ToolName, ["arguments"] = turn.Arguments },
            });
        }
        return new JsonObject
        {
            ["id"] = $"chatcmpl-{++m_served}", ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = (string?)request["model"],
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["message"] = message, ["finish_reason"] = turn.ToolName is not null ? "tool_calls" : "stop",
            }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = turn.InputTokens, ["completion_tokens"] = turn.OutputTokens,
                ["total_tokens"] = turn.InputTokens + turn.OutputTokens,
            },
        };
    }

    /// <summary>The API's error body: Anthropic {"type":"error","error":{type,message}}, OpenAI {"error":{message,type,code}}.</summary>
    private JsonObject Error(string type, string message) => m_anthropic
        ? new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } }
        : new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["message"] = message,
                ["type"] = type is "api_error" or "authentication_error" ? type : "invalid_request_error",
                ["code"] = type,
            },
        };

    public void Dispose() => m_listener.Close();
}
