using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.Intelligence.Sources.Adapters;
using PelteRa.Intelligence.Sources.Http;
using PelteRa.Intelligence.Sync.Scheduling;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelteRa.Intelligence.Sync;

/// <summary>
/// The only authorised cache-writer (§5, §14.1). Drives a single adapter pull to completion:
/// rate-limit ceilings are retried inside THIS call (§1.1p quiescence gate); any other failure
/// is recorded in the manifest and schedules a backed-off retry.
/// </summary>
public sealed class Synchroniser
{
    private readonly CanonicalStore m_store;
    private readonly IRawSink m_sink;
    private readonly Func<DateTimeOffset> m_now;
    private readonly Func<TimeSpan, CancellationToken, Task> m_delay;

    public int MaxRateLimitRetries { get; init; } = 5;
    public TimeSpan MaxRateLimitWait { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Injected clock/delay keep backoff deterministic under test.</summary>
    public Synchroniser(CanonicalStore store, IRawSink sink,
        Func<DateTimeOffset>? clock = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        m_store = store;
        m_sink = sink;
        m_now = clock ?? (() => DateTimeOffset.UtcNow);
        m_delay = delay ?? Task.Delay;
    }

    /// <summary>Runs one bounded pull; returns the result and updates the manifest (§5, §15).</summary>
    public async Task<SyncResult> RunAsync(ISourceAdapter adapter, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        string sourceId = adapter.Descriptor.SourceId;
        PollingPolicy policy = PollingPolicy.ForSource(sourceId);
        DateTimeOffset now = m_now();

        // A source with no manifest starts from an empty entry, so its first pull begins from a
        // default cursor.
        SyncManifestEntry manifest = m_store.GetManifest(sourceId) ?? new SyncManifestEntry { SourceId = sourceId };
        manifest.AdapterVersion = adapter.Descriptor.AdapterVersion;
        // The attempt time is recorded before the pull, so it is persisted on both the success and
        // the failure path.
        manifest.LastAttemptUtc = now;

        var cursor = SyncCursor.FromManifest(manifest);

        try
        {
            SyncResult result = await RunWithRateLimitRetry(adapter, cursor, progress, ct).ConfigureAwait(false);
            if (result.Fatal is not null) throw result.Fatal;

            // The success time is the start of the run, not its end, which keeps it equal to
            // LastAttemptUtc.
            manifest.LastSuccessUtc = now;
            // A pull that returns no high-water mark keeps the previous one rather than resetting
            // the cursor.
            manifest.HighWaterMark = result.Next.HighWaterMark ?? manifest.HighWaterMark;
            manifest.ETag = result.Next.ETag;
            manifest.LastModified = result.Next.LastModified;
            // The count is cumulative, so a modified record is counted again on each pull that
            // touches it.
            manifest.RecordCount += result.Added + result.Modified;
            manifest.CacheVersion = m_store.CacheVersion();
            manifest.RetryCount = 0;
            manifest.LastError = null;
            // A successful pull resets the failure count, so the next poll uses the base interval
            // with jitter only.
            manifest.NextPollUtc = policy.NextPoll(now, 0);
            m_store.UpsertManifest(manifest);

            progress?.Report($"{sourceId}: +{result.Added} new, {result.Modified} updated, "
                            + $"{result.Unparseable} unparseable{(result.NotModified ? " (not modified)" : "")}");
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without touching the manifest, so neither the retry count
            // nor the error changes.
            throw;      // cancellation is the working-level control, never a source failure (§1.1q)
        }
        catch (Exception ex)
        {
            // The failure is stored and a later poll scheduled; the source is never disabled, only
            // backed off further.
            manifest.RetryCount += 1;
            manifest.LastError = ex.Message;
            manifest.NextPollUtc = policy.NextPoll(now, manifest.RetryCount);
            m_store.UpsertManifest(manifest);
            progress?.Report($"{sourceId}: FAILED — {ex.Message} (retry #{manifest.RetryCount} scheduled {manifest.NextPollUtc:u})");
            // The original cursor is returned, so the next run starts again from the last
            // persisted position.
            return new SyncResult { Fatal = ex, Next = cursor };
        }
    }

    /// <summary>429/503 refusals are waited out inside a single pull (§1.1p, §1.1t).</summary>
    private async Task<SyncResult> RunWithRateLimitRetry(ISourceAdapter adapter, SyncCursor cursor,
        IProgress<string>? progress, CancellationToken ct)
    {
        // The loop runs MaxRateLimitRetries + 1 times at most; with the default of 5, that is six
        // pulls.
        for (int attempt = 0; ; attempt++)
        {
            SyncResult result;
            try
            {
                result = await adapter.SyncAsync(cursor, m_sink, progress, ct).ConfigureAwait(false);
            }
            catch (AdapterTransportException ex) when (ex.RateLimited && attempt < MaxRateLimitRetries)
            {
                // Adapters throw their refusals; past the last retry the throw reaches RunAsync as a failure.
                result = new SyncResult { Fatal = ex, Next = cursor };
            }

            // Only transport errors flagged as rate-limited are retried here; every other fatal
            // result returns at once.
            bool rateLimited = result.Fatal is AdapterTransportException { RateLimited: true };
            if (!rateLimited || attempt >= MaxRateLimitRetries) return result;

            // Retry-After, capped at the ceiling; the ceiling when no Retry-After was captured.
            TimeSpan wait = result.Fatal is RateLimitException { RetryAfter: var after } && after < MaxRateLimitWait ? after : MaxRateLimitWait;
            progress?.Report($"{adapter.Descriptor.SourceId}: rate-limited/unavailable — waiting {wait.TotalSeconds:0}s (attempt {attempt + 1}/{MaxRateLimitRetries})");
            await m_delay(wait, ct).ConfigureAwait(false);
            // Resuming from the returned cursor avoids repeating work the sink has already
            // committed.
            cursor = result.Next;                    // cursor already advanced past committed work
        }
    }
}
