using System;

namespace PelteRa.Intelligence.Sync.Scheduling;

/// <summary>
/// Time-based polling with jittered backoff (§15.1): randomised intervals with exponential backoff
/// to a slow floor. The app MUST NOT refresh continuously, and MUST NOT self-disable on repeated
/// failure.
/// </summary>
public sealed class PollingPolicy
{
    public TimeSpan BaseInterval { get; }
    public double JitterFraction { get; }
    public TimeSpan MaxBackoff { get; }

    public PollingPolicy(TimeSpan baseInterval, double jitterFraction = 0.15, TimeSpan? maxBackoff = null)
    {
        BaseInterval = baseInterval;
        // The clamp keeps the jitter multiplier between 0.1 and 1.9, so an interval never becomes
        // zero or negative.
        JitterFraction = Math.Clamp(jitterFraction, 0.0, 0.9);
        MaxBackoff = maxBackoff ?? TimeSpan.FromHours(6);
    }

    /// <summary>Interval before the next poll, given consecutive failures (0 = healthy).</summary>
    public TimeSpan NextInterval(int consecutiveFailures, Random rng)
    {
        double seconds;
        if (consecutiveFailures <= 0)
        {
            seconds = BaseInterval.TotalSeconds;
        }
        else
        {
            // The exponent cap stops Math.Pow from growing without bound; MaxBackoff still bounds
            // the result.
            int exp = Math.Min(consecutiveFailures, 16);
            // With a 1h base and one failure the wait is 2h; with three failures it is 8h, capped
            // to 6h.
            seconds = Math.Min(BaseInterval.TotalSeconds * Math.Pow(2, exp), MaxBackoff.TotalSeconds);
        }

        // The multiplier is uniform in [1-f, 1+f]; with f = 0.15, a 2h interval falls between 102
        // and 138 minutes.
        double jitter = 1 + ((rng.NextDouble() * 2) - 1) * JitterFraction;
        return TimeSpan.FromSeconds(seconds * jitter);
    }

    public DateTimeOffset NextPoll(DateTimeOffset now, int consecutiveFailures, Random? rng = null)
        => now + NextInterval(consecutiveFailures, rng ?? Random.Shared);

    /// <summary>Per-source defaults (§15.2): KEV and PSIRT hourly; NVD 2h; CSAF 3h; GHSA 4h;
    /// OSV, EPSS and errata daily; anything else 6h.</summary>
    public static PollingPolicy ForSource(string sourceId) => sourceId?.ToLowerInvariant() switch
    {
        "kev" or "cisa-kev" => new(TimeSpan.FromHours(1)),
        "vendor" or "psirt" => new(TimeSpan.FromHours(1)),
        "nvd"               => new(TimeSpan.FromHours(2)),
        "csaf"              => new(TimeSpan.FromHours(3)),
        "github" or "ghsa"  => new(TimeSpan.FromHours(4)),
        "osv"               => new(TimeSpan.FromHours(24)),
        "epss"              => new(TimeSpan.FromHours(24)),
        "errata" or "silicon" => new(TimeSpan.FromHours(24)),
        _                    => new(TimeSpan.FromHours(6)),
    };
}
