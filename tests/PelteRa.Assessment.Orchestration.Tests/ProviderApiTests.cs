using System.Text.Json.Nodes;
using LlmProviderApi;
using PelteRa.Assessment.Orchestration.Providers;
using PelteRa.Assessment.Orchestration.Tools;

namespace PelteRa.Assessment.Orchestration.Tests;

/// <summary>The Anthropic and OpenAI providers against a stand-in API on 127.0.0.1.</summary>
public class ProviderApiTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("pelte-orch-").FullName;

    private sealed class Events : IProgress<ProgressEvent>
    {
        public List<ProgressEvent> All { get; } = new();
        public void Report(ProgressEvent value) { lock (All) All.Add(value); }
    }

    private static ILLMProvider Create(ProviderApiStandIn api, bool anthropic)
    {
        if (!anthropic) return ProviderFactory.Create(ProviderKind.OpenAi, "sk-test", "gpt-4o", api.BaseUrl);
        AnthropicProvider.Endpoint = api.BaseUrl + "/messages";
        return ProviderFactory.Create(ProviderKind.Anthropic, "sk-ant-test", "claude-sonnet-4-6");
    }

    [Fact]
    public async Task AnthropicToolUseRunsTheToolAndItsResultGoesBack()
    {
        using var api = new ProviderApiStandIn(anthropic: true);
        api.ReplyToolCall("toolu_1", "record_inconsistency", """{"kind":"parse_ambiguity","designator":"R7","detail":"value unreadable"}""");
        api.ReplyText("Assessment written.");
        string folder = NewFolder();
        var session = new ToolCallingSession(Create(api, anthropic: true), ToolCatalog.Default(), new ToolContext(folder), "system rules");

        string answer = await session.RunAsync("Assess the board.");

        Assert.Equal("Assessment written.", answer);
        Assert.Contains("\"R7\"", File.ReadAllText(Path.Combine(folder, "inconsistencies.json")));
        Assert.Equal("system rules", (string?)api.Requests[0]["system"]);
        JsonNode toolResult = api.Requests[1]["messages"]!.AsArray()[^1]!["content"]![0]!;
        Assert.Equal("toolu_1", (string?)toolResult["tool_use_id"]);
        Assert.Contains("\"ok\":true", (string?)toolResult["content"]);
        Assert.Equal(new LlmUsage(300, 30), session.LastRunUsage);
    }

    [Fact]
    public async Task OpenAiToolCallsReachTheSessionAndProgressNotesSurface()
    {
        using var api = new ProviderApiStandIn(anthropic: false);
        api.ReplyToolCall("call_1", "report_progress", """{"message":"Checking the package data"}""");
        api.ReplyToolCall("call_2", "resolve_conflict", """
            {"field":"Package","observations":[{"source":"user:BOM","value":"SOT-23"},{"source":"https://ti.com/x","value":"SOT-89","manufacturer_match":true}]}
            """);
        api.ReplyText("Package resolved.");
        var events = new Events();
        var session = new ToolCallingSession(Create(api, anthropic: false), ToolCatalog.Default(), new ToolContext(NewFolder()));

        string answer = await session.RunAsync("Which package does U1 use?", progress: events);

        Assert.Equal("Package resolved.", answer);
        Assert.Contains(events.All, e => e.Phase == AssessmentPhase.Update && e.Message == "Checking the package data");
        JsonNode last = api.Requests[2]["messages"]!.AsArray()[^1]!;
        Assert.Equal("tool", (string?)last["role"]);
        Assert.Equal("call_2", (string?)last["tool_call_id"]);
        Assert.Contains("\"ChosenValue\":\"SOT-23\"", (string?)last["content"]);
    }

    [Theory]
    [InlineData(true, 401, "authentication_error", null, typeof(HttpRequestException))]
    [InlineData(true, 429, "rate_limit_error", "7", typeof(RateLimitException))]
    [InlineData(false, 400, "tool_use_failed", null, typeof(ToolCallGenerationException))]
    [InlineData(false, 429, "rate_limit_exceeded", "3", typeof(RateLimitException))]
    [InlineData(false, 500, "server_error", null, typeof(HttpRequestException))]
    public async Task ErrorStatusBecomesTheProvidersError(bool anthropic, int status, string type, string? retryAfter, Type expected)
    {
        using var api = new ProviderApiStandIn(anthropic);
        api.ReplyError(status, type, retryAfter);

        Exception ex = await Assert.ThrowsAnyAsync<Exception>(() =>
            Create(api, anthropic).CompleteAsync(new[] { ChatMessage.User("hi") }, Array.Empty<ToolSpec>(), default));

        Assert.IsType(expected, ex);
        Assert.Contains(type, ex.Message);
        if (ex is RateLimitException rle) Assert.Equal(TimeSpan.FromSeconds(int.Parse(retryAfter!)), rle.RetryAfter);
    }

    [Fact]
    public async Task SessionRetriesAnUnparseableToolCallThenAnswers()
    {
        using var api = new ProviderApiStandIn(anthropic: false);
        api.ReplyError(400, "tool_use_failed");
        api.ReplyText("Done.");
        var session = new ToolCallingSession(Create(api, anthropic: false), ToolCatalog.Default(), new ToolContext(NewFolder()));

        Assert.Equal("Done.", await session.RunAsync("Assess."));
        Assert.Equal(2, api.Requests.Count);
    }

    [Fact]
    public async Task SessionFailsFastOnADailyQuotaInsteadOfWaiting()
    {
        using var api = new ProviderApiStandIn(anthropic: false);
        api.ReplyError(429, "rate_limit_exceeded", "600");
        var session = new ToolCallingSession(Create(api, anthropic: false), ToolCatalog.Default(), new ToolContext(NewFolder()));

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => session.RunAsync("Assess."));
        Assert.Contains("~10-minute reset", ex.Message);
    }
}
