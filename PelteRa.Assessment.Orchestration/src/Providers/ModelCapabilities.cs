using System;

namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>
/// What a specific model can do, expressed as tri-state so "unknown" never
/// becomes a capability hardcoded onto a provider shape.
/// </summary>
public readonly record struct ProviderCapabilities(
    bool? Vision,
    bool? WebSearch,
    bool? Thinking,
    bool? NativePdf);

/// <summary>
/// Capability defaults derived from the model id and provider host.
/// Unverifiable ids come back null, which callers read as
/// "unknown — don't pretend it works" rather than a false denial.
/// </summary>
public static class ModelCapabilities
{
    /// <summary>
    /// Matching is ordinal and case-sensitive, so every caller lowercases the id first and passes
    /// lowercase needles.
    /// </summary>
    private static bool Contains(string id, params string[] needles)
    {
        foreach (string n in needles)
            if (id.Contains(n, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Context window, in tokens, for the model. Ids that don't resolve get
    /// a conservative 128k default, so it never over-packs a request
    /// and trips the provider's own reject.
    /// </summary>
    public static long ContextWindowTokens(string host, string modelId)
    {
        // A null id becomes empty, matches no substring, and falls through to the 128k default (or
        // 200k on anthropic).
        string id = (modelId ?? string.Empty).ToLowerInvariant();

        switch (host)
        {
            case "anthropic":
                return 200_000;
            case "openai":
                // Order matters: "gpt-4.1" must be tested before the broader
                // "gpt-4o"/"gpt-4-turbo" checks, and "gpt-5" before the "o1"/"o3"/"o4" substrings,
                // which also match inside many other ids.
                if (Contains(id, "gpt-4.1")) return 1_000_000;
                if (Contains(id, "gpt-5")) return 400_000;
                // Plain substring match, so any id containing "o1", "o3" or "o4" anywhere (e.g.
                // "gpt-4o1-x") lands here.
                if (Contains(id, "o1", "o3", "o4")) return 200_000;
                if (Contains(id, "gpt-4o", "gpt-4-turbo")) return 128_000;
                if (Contains(id, "gpt-3.5")) return 16_000;
                break;
            case "groq":
            case "cerebras":
                return 131_072;
            case "ollama":
                // Installed models vary widely; 32k is a conservative floor.
                return 32_768;
        }
        // Reached by unmatched openai ids and by hosts with no case, such as gemini and
        // openrouter.
        return 128_000;
    }

    /// <summary>
    /// Vision support per provider, keyed on the id substrings each actually
    /// ships. Null means "not determinable from the id alone".
    /// </summary>
    public static bool? SupportsVision(string host, string modelId)
    {
        string id = (modelId ?? string.Empty).ToLowerInvariant();
        // An empty or null id gives null rather than false, since nothing can be said about it.
        if (id.Length == 0) return null;

        // Explicit cues that are true regardless of host.
        if (Contains(id, "vision", "-vl", "vl-", "llava", "moondream",
                     "minicpm-v", "bakllava", "pixtral")) return true;

        switch (host)
        {
            case "anthropic":
                // Any Claude id without these two legacy markers counts as vision-capable,
                // including unfamiliar future ids.
                if (Contains(id, "claude-2", "claude-instant")) return false;
                return true; // claude-3+ all vision-capable
            case "openai":
                // Non-chat families are excluded before the positive list so ids like
                // "gpt-3.5-turbo-instruct" are never caught by the broad "o3" substring below.
                if (Contains(id, "gpt-3.5", "embedding", "whisper", "tts",
                             "dall-e", "davinci", "babbage", "moderation")) return false;
                if (Contains(id, "gpt-4o", "gpt-4.1", "gpt-4-turbo", "gpt-4-vision",
                             "chatgpt-4o", "gpt-5", "o1", "o3", "o4")) return true;
                // Exact "gpt-4" and its dated snapshots are text-only; other gpt-4 variants fall
                // through to null.
                if (id == "gpt-4" || id.StartsWith("gpt-4-0", StringComparison.Ordinal)
                    || id.StartsWith("gpt-4-3", StringComparison.Ordinal)) return false;
                break;
            case "gemini":
                if (Contains(id, "embedding", "aqa", "imagen")) return false;
                if (Contains(id, "gemini-1.5", "gemini-2", "gemini-3", "gemini-exp",
                             "gemini-flash", "-vision")) return true;
                if (Contains(id, "gemini-1.0", "gemini-pro")) return false;
                break;
            case "groq":
                // Llama 4 cues are tested first because the next rule rejects every id containing
                // "llama".
                if (Contains(id, "llama-4", "scout", "maverick")) return true;
                if (Contains(id, "llama", "mixtral", "gemma", "qwen", "deepseek",
                             "whisper", "guard", "gpt-oss")) return false;
                break;
            case "cerebras":
                return false; // text-only inference cloud
        }
        return null;
    }

    /// <summary>
    /// Distinguishes Claude 4.6+ (Opus 4.6 / Sonnet 4.6) from 4.5 and
    /// earlier.
    /// </summary>
    public static bool IsClaude46OrNewer(string modelId)
    {
        string id = (modelId ?? string.Empty).ToLowerInvariant();
        return Contains(id,
            "claude-opus-4-6", "claude-opus-4-7", "claude-opus-4-8",
            "claude-sonnet-4-6", "claude-opus-5", "claude-sonnet-5",
            "claude-fable", "claude-mythos");
    }

    /// <summary>
    /// Web-search support. Only Anthropic models offer the hosted web search
    /// tool; always false on every other host.
    /// </summary>
    public static bool? SupportsWebSearch(string host, string modelId)
    {
        string id = (modelId ?? string.Empty).ToLowerInvariant();
        // Returns false, not null, for every other host, including an empty or unrecognized one.
        if (host != "anthropic") return false;
        if (Contains(id, "claude-2", "claude-instant")) return false;
        return true; // every other Claude model
    }

    /// <summary>
    /// Whether the model accepts extended thinking. Always false outside
    /// Anthropic; null on unfamiliar Claude ids.
    /// </summary>
    public static bool? SupportsThinking(string host, string modelId)
    {
        string id = (modelId ?? string.Empty).ToLowerInvariant();
        if (host != "anthropic") return false;
        // These broad prefixes are tested before the 3.x exclusions, so an id matching both
        // resolves to true.
        if (Contains(id, "claude-3-7", "claude-sonnet-4", "claude-opus-4", "claude-haiku-4",
                     "claude-4", "claude-sonnet-5", "claude-opus-5", "claude-fable", "claude-mythos")) return true;
        if (Contains(id, "claude-3-5", "claude-3-haiku", "claude-3-opus", "claude-3-sonnet",
                     "claude-2", "claude-instant")) return false;
        return null;
    }

    /// <summary>
    /// Whether the model takes a PDF natively. Anthropic's document block
    /// works on Claude 3.5 and later; Gemini takes application/pdf inline.
    /// Every other host returns false; unfamiliar Claude ids return null.
    /// </summary>
    public static bool? SupportsNativePdf(string host, string modelId)
    {
        string id = (modelId ?? string.Empty).ToLowerInvariant();
        switch (host)
        {
            case "anthropic":
                // Legacy exclusions come first; "claude-3-5" and "claude-3-7" then win over the
                // plain claude-3 families on the following line.
                if (Contains(id, "claude-2", "claude-instant")) return false;
                if (Contains(id, "claude-3-5", "claude-3-7", "claude-sonnet-4",
                             "claude-opus-4", "claude-haiku-4", "claude-4")) return true;
                if (Contains(id, "claude-3-haiku", "claude-3-opus", "claude-3-sonnet")) return false;
                // Unrecognized Claude ids, such as a 5-series name, stay unknown here even though
                // thinking support marks them true.
                return null;
            case "gemini":
                if (Contains(id, "embedding", "aqa", "imagen")) return false;
                // Any gemini-host id not excluded above, including unfamiliar ones, is reported as
                // PDF-capable.
                return true;
            default:
                return false;
        }
    }

    public static ProviderCapabilities For(string host, string modelId)
        => new(SupportsVision(host, modelId), SupportsWebSearch(host, modelId),
            SupportsThinking(host, modelId), SupportsNativePdf(host, modelId));
}
