// Stands in for the provider API (Anthropic Messages / OpenAI chat completions) in tests: a small
// HttpListener on 127.0.0.1 that answers each request, in the API's wire format, with the next
// reply the test queued, and keeps the request bodies it received.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PelteRa.Assessment.Orchestration.Tests;

internal sealed class ProviderApiStandIn : IDisposable
{
    private readonly HttpListener m_listener = new();
    private readonly Queue<(int Status, string Body, string? RetryAfter)> m_replies = new();
    private readonly bool m_anthropic;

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
    public void ReplyToolCall(string id, string name, string argumentsJson) =>
        m_replies.Enqueue((200, m_anthropic
            ? new JsonObject
            {
                ["type"] = "message", ["role"] = "assistant",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "tool_use", ["id"] = id, ["name"] = name, ["input"] = JsonNode.Parse(argumentsJson) }),
                ["usage"] = new JsonObject { ["input_tokens"] = 100, ["output_tokens"] = 10 },
            }.ToJsonString()
            : OpenAiMessage(new JsonObject
            {
                ["role"] = "assistant", ["content"] = null,
                ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = id, ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = name, ["arguments"] = argumentsJson },
                }),
            }), null));

    /// <summary>Queues a final text answer.</summary>
    public void ReplyText(string text) =>
        m_replies.Enqueue((200, m_anthropic
            ? new JsonObject
            {
                ["type"] = "message", ["role"] = "assistant",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                ["usage"] = new JsonObject { ["input_tokens"] = 200, ["output_tokens"] = 20 },
            }.ToJsonString()
            : OpenAiMessage(new JsonObject { ["role"] = "assistant", ["content"] = text }), null));

    /// <summary>Queues an error status with the API's error body.</summary>
    public void ReplyError(int status, string type, string? retryAfter = null) =>
        m_replies.Enqueue((status, m_anthropic
            ? new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = type } }.ToJsonString()
            : new JsonObject { ["error"] = new JsonObject { ["message"] = type, ["type"] = "invalid_request_error", ["code"] = type } }.ToJsonString(),
            retryAfter));

    private static string OpenAiMessage(JsonObject message) => new JsonObject
    {
        ["id"] = "chatcmpl-1", ["object"] = "chat.completion",
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" }),
        ["usage"] = new JsonObject { ["prompt_tokens"] = 100, ["completion_tokens"] = 10 },
    }.ToJsonString();

    private async Task ServeAsync()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await m_listener.GetContextAsync(); }
            catch (Exception) { return; }
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                Requests.Add(JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject());
            }
            var (status, body, retryAfter) = m_replies.Count > 0 ? m_replies.Dequeue() : (500, "{}", null);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            if (retryAfter is not null) ctx.Response.AddHeader("retry-after", retryAfter);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => m_listener.Close();
}
