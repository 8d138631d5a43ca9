using System;

namespace PelteRa.Intelligence.Sources.Adapters.Csaf;

/// <summary>
/// Configuration for one CSAF feed.
/// </summary>
public sealed class CsafOptions
{
    /// <summary>Discovery target: a provider-metadata.json URL or a direct ROLIE feed document URL.</summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// Wait used when a rate-limited response gives no usable Retry-After.
    /// </summary>
    public TimeSpan RateLimitFallback { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Injectable clock so tests can pin the current time.
    /// </summary>
    public Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow;
}
