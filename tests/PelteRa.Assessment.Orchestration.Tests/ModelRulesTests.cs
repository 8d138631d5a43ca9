using PelteRa.Assessment.Orchestration.Providers;

namespace PelteRa.Assessment.Orchestration.Tests;

public class ModelRulesTests
{
    [Theory]
    [InlineData("anthropic", "claude-opus-4-20250514", 15, 75)]
    [InlineData("openai", "gpt-4o-mini-2024-07-18", 0.15, 0.60)]
    [InlineData("groq", "openai/gpt-oss-120b", 0.15, 0.75)]
    [InlineData("ollama", "qwen3:8b", 0, 0)]
    public void PricingTakesTheLongestMatchingFamily(string host, string model, double input, double output)
    {
        Assert.Equal(new ModelPricing.Price((decimal)input, (decimal)output), ModelPricing.Lookup(host, model));
    }

    [Theory]
    [InlineData("openai", "my-finetune")]
    [InlineData("OpenAI", "gpt-4o")]
    [InlineData("openrouter", "gpt-4o")]
    public void UnknownModelOrHostHasNoPriceRatherThanZero(string host, string model)
    {
        Assert.Null(ModelPricing.Lookup(host, model));
    }

    [Fact]
    public void ListedPerTokenPricesAreScaledToPerMillionAndSorted()
    {
        var models = ModelCatalog.ParseModels("""
            {"data":[{"id":"zeta"},{"id":" "},{"id":"Alpha","pricing":{"prompt":"0.0000006","completion":0.0000024}}]}
            """);

        Assert.Equal(new[] { "Alpha", "zeta" }, models.Select(m => m.Id));
        Assert.Equal(0.6m, models[0].InputPer1M);
        Assert.Equal(2.4m, models[0].OutputPer1M);
    }

    [Theory]
    [InlineData("http://localhost:8080/groq/v1", "groq")]
    [InlineData("https://generativelanguage.googleapis.com/v1beta/openai", "gemini")]
    [InlineData("http://127.0.0.1:11434/v1", "ollama")]
    [InlineData(null, "openai")]
    public void HostKeyFollowsTheBaseAddress(string? baseUrl, string host)
    {
        Assert.Equal(host, ModelCatalog.HostKey(ProviderKind.OpenAi, baseUrl));
    }

    [Theory]
    [InlineData("openai", "gpt-4.1-mini", 1_000_000)]
    [InlineData("openai", "gpt-5-mini", 400_000)]
    [InlineData("openai", "o3-mini", 200_000)]
    [InlineData("ollama", "llama3", 32_768)]
    [InlineData("gemini", "gemini-2.5-pro", 128_000)]
    public void ContextWindowFollowsTheModelFamily(string host, string model, long tokens)
    {
        Assert.Equal(tokens, ModelCapabilities.ContextWindowTokens(host, model));
    }

    [Theory]
    [InlineData("openai", "gpt-3.5-turbo-instruct", false)]
    [InlineData("openai", "gpt-4-0613", false)]
    [InlineData("openai", "gpt-4o", true)]
    [InlineData("groq", "llama-4-scout", true)]
    [InlineData("groq", "llama-3.3-70b", false)]
    [InlineData("openrouter", "some-model", null)]
    public void VisionSupportIsTriState(string host, string model, bool? vision)
    {
        Assert.Equal(vision, ModelCapabilities.SupportsVision(host, model));
    }

    [Theory]
    [InlineData("http://h/v1", "http://h/v1/chat/completions")]
    [InlineData("http://h:11434/", "http://h:11434/chat/completions")]
    [InlineData("http://h/v1/chat/completions/", "http://h/v1/chat/completions")]
    [InlineData("http://h/openai/deployments/x/chat?api-version=1", "http://h/openai/deployments/x/chat?api-version=1")]
    [InlineData("http://h/custom/complete", "http://h/custom/complete")]
    public void OpenAiBaseAddressNormalisesToChatCompletions(string baseUrl, string endpoint)
    {
        Assert.Equal(endpoint, OpenAiProvider.NormalizeEndpoint(baseUrl));
    }

    [Theory]
    [InlineData("1m30s", 90.0)]
    [InlineData("120ms", 0.12)]
    [InlineData("0.5s", 0.5)]
    [InlineData("soon", null)]
    public void RateLimitResetDurationsParse(string text, double? seconds)
    {
        Assert.Equal(seconds, OpenAiProvider.ParseDuration(text)?.TotalSeconds);
    }
}
