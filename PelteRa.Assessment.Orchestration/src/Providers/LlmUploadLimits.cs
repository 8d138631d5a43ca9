namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>
/// Per-request image upload limits of each provider host (the host keys of
/// <see cref="ModelCatalog.HostKey"/>). Sizes are raw (decoded) bytes; the request carries
/// them base64-encoded, a third larger, which the totals below already allow for.
/// </summary>
public static class LlmUploadLimits
{
    /// <summary>How many images, how large each, and how large all together, per request.</summary>
    public readonly record struct Limits(int MaxImages, long MaxImageBytes, long MaxTotalImageBytes);

    private const long MB = 1024 * 1024;

    /// <summary>
    /// The documented limits for the host; an unknown or local host gets the conservative
    /// default, so a request is never packed past what the strictest common endpoint accepts.
    /// </summary>
    public static Limits For(string host) => host switch
    {
        // 100 images, 5 MB each, within a 32 MB request.
        "anthropic" => new Limits(100, 5 * MB, 24 * MB),
        // 500 images within a 50 MB request.
        "openai" => new Limits(500, 20 * MB, 37 * MB),
        // Inline data shares one 20 MB request.
        "gemini" => new Limits(3000, 15 * MB, 15 * MB),
        // 5 images, 4 MB base64 each.
        "groq" => new Limits(5, 3 * MB, 15 * MB),
        _ => new Limits(20, 5 * MB, 20 * MB),
    };
}
