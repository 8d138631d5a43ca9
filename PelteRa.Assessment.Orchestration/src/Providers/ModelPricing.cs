using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Orchestration.Providers;

// ---------------------------------------------------------------------------
// Table-backed model pricing.
// ---------------------------------------------------------------------------

/// <summary>Per-million-token prices for known models, keyed by a family prefix match.</summary>
public static class ModelPricing
{
    /// <summary>USD per 1,000,000 tokens, input and output.</summary>
    public readonly record struct Price(decimal Input, decimal Output);

    // Matching lower-cases the model id and scans for a contained prefix; longest prefix wins, so a
    // dated model id (e.g. claude-sonnet-5-20270601) resolves against its family prefix. Unknown
    // model -> null, which the caller must treat as indeterminate cost, never zero.
    private static readonly Dictionary<string, (string Prefix, decimal Input, decimal Output)[]> Table
        = new(StringComparer.Ordinal)
        {
            ["anthropic"] = new[]
            {
                ("claude-fable-5",    10m,   50m),
                ("claude-mythos",     10m,   50m),
                ("claude-opus-5",      5m,   25m),
                ("claude-opus-4-8",    5m,   25m),
                ("claude-opus-4-7",    5m,   25m),
                ("claude-opus-4-6",    5m,   25m),
                ("claude-sonnet-5",    3m,   15m),
                ("claude-sonnet-4-6",  3m,   15m),
                ("claude-haiku-4-5",   1m,    5m),
                ("claude-opus-4",     15m,   75m),
                ("claude-sonnet-4",    3m,   15m),
                ("claude-3-7-sonnet",  3m,   15m),
                ("claude-3-5-sonnet",  3m,   15m),
                ("claude-3-5-haiku",   0.80m, 4m),
                ("claude-3-opus",     15m,   75m),
                ("claude-3-haiku",     0.25m, 1.25m),
                ("haiku",              0.80m, 4m),
                ("sonnet",             3m,   15m),
                ("opus",              15m,   75m),
            },
            ["openai"] = new[]
            {
                ("gpt-5.6-terra",   2m,    12m),
                ("gpt-5.6-luna",    0.20m, 1.20m),
                ("gpt-5.6",         5m,    30m),
                ("gpt-5.5",         5m,    30m),
                ("gpt-4o-mini",     0.15m, 0.60m),
                ("gpt-4o",          2.50m, 10m),
                ("gpt-4.1-mini",    0.40m, 1.60m),
                ("gpt-4.1-nano",    0.10m, 0.40m),
                ("gpt-4.1",         2m,    8m),
                ("o3-mini",         1.10m, 4.40m),
                ("o1-mini",         1.10m, 4.40m),
                ("o1",             15m,   60m),
                ("gpt-3.5-turbo",   0.50m, 1.50m),
            },
            ["groq"] = new[]
            {
                ("gpt-oss-120b",   0.15m, 0.75m),
                ("gpt-oss-20b",    0.10m, 0.50m),
                ("llama-3.3-70b",  0.59m, 0.79m),
                ("llama-3.1-8b",   0.05m, 0.08m),
                ("llama3-70b",     0.59m, 0.79m),
                ("llama3-8b",      0.05m, 0.08m),
                ("mixtral-8x7b",   0.24m, 0.24m),
                ("gemma2-9b",      0.20m, 0.20m),
            },
            ["gemini"] = new[]
            {
                ("gemini-3.7-flash", 0.75m, 3.75m),
                ("gemini-3.6-flash", 0.75m, 3.75m),
                ("gemini-2.5-pro",   1.25m, 10m),
                ("gemini-2.5-flash", 0.30m, 2.50m),
                ("gemini-2.0-flash", 0.10m, 0.40m),
                ("gemini-1.5-pro",   1.25m, 5m),
                ("gemini-1.5-flash", 0.075m, 0.30m),
            },
            // Local: always $0. The one exception to "unknown model -> null" - an Ollama model
            // is genuinely free to run, so the cost is determinate and the provider is cost-free.
            ["ollama"] = new[]
            {
                ("", 0m, 0m),
            },
        };

    /// <summary>
    /// Resolves the price of a model. Returns null for an unknown model (caller must treat the
    /// cost as indeterminate) and for an unknown host.
    /// </summary>
    public static Price? Lookup(string host, string modelId)
    {
        // The host key is compared ordinally and is case-sensitive, so "OpenAI" finds no table and
        // gives null. Only the model id is lower-cased.
        if (!Table.TryGetValue(host, out var entries)) return null;
        // A null model id becomes empty. An empty id then matches only an empty-prefix row, so it
        // gets a zero price under ollama and null everywhere else.
        var id = (modelId ?? string.Empty).ToLowerInvariant();
        // Rows are tried longest prefix first, so "claude-opus-4-8" is checked before
        // "claude-opus-4" and "gpt-4o-mini" before "gpt-4o". Rows of equal length keep table
        // order, since OrderByDescending is a stable sort.
        foreach (var (prefix, input, output) in entries.OrderByDescending(r => r.Prefix.Length))
        {
            // Contains is a substring test, not StartsWith: "gpt-oss-120b" also matches an id like
            // "openai/gpt-oss-120b". An empty prefix matches any id, which is how the single
            // ollama row prices every local model at zero.
            if (prefix.Length == 0 || id.Contains(prefix, StringComparison.Ordinal))
                return new Price(input, output);
        }
        // No row matched, so the cost is unknown. Callers must not treat this null as a zero
        // price.
        return null;
    }
}
