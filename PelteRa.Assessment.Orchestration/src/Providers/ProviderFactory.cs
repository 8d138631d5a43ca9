namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>Creates an <see cref="ILLMProvider"/> for the connector settings.</summary>
public static class ProviderFactory
{
    /// <summary>
    /// Factory for the demo provider. Injected by the host; null means that
    /// kind is unavailable.
    /// </summary>
    public static Func<ILLMProvider>? DemoProvider { get; set; }

    /// <summary>
    /// Wraps every provider the factory creates.
    /// </summary>
    public static Func<ILLMProvider, ILLMProvider>? Interceptor { get; set; }

    /// <summary>
    /// Builds the connector for the given kind and passes it through the interceptor. Callers get
    /// the wrapped provider when an interceptor is set.
    /// </summary>
    public static ILLMProvider Create(
        ProviderKind kind, string apiKey, string? model = null,
        string? baseUrl = null, HttpClient? httpClient = null,
        int thinkingBudgetTokens = 0, bool webSearch = false)
    {
        // Missing model names fall back to per-kind defaults. An unset demo factory throws instead
        // of falling through to another kind.
        ILLMProvider provider = kind switch
        {
            ProviderKind.Anthropic => new AnthropicProvider(apiKey, model ?? "claude-opus-5",
                16384, httpClient, thinkingBudgetTokens, webSearch, 5),
            ProviderKind.OpenAi => new OpenAiProvider(apiKey, model ?? "gpt-5.6", baseUrl, httpClient),
            ProviderKind.Mock => new MockLLMProvider(),
            ProviderKind.Demo => DemoProvider?.Invoke()
                ?? throw new InvalidOperationException(
                    "The demo provider is not part of this build. Choose another provider in the AI settings."),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown provider kind."),
        };
        // An interceptor that returns null leaves the unwrapped provider in place rather than
        // yielding null.
        return Interceptor?.Invoke(provider) ?? provider;
    }
}
