using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Sources.Adapters;

/// <summary>
/// Receives what source adapters fetch and writes it into the store.
/// </summary>
/// <remarks>
/// An adapter fetches and hands bytes to a sink, and the host decides what the sink does.
/// </remarks>
public interface IRawSink
{
    /// <summary>
    /// Persists one fetched item verbatim.
    /// </summary>
    /// <param name="sourceId">The source the item came from.</param>
    /// <param name="item">The item, already carrying its vulnerability mapping.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>What the store did with it.</returns>
    Task<SinkWriteResult> WriteAsync(string sourceId, SyncItem item, CancellationToken ct);

    /// <summary>
    /// Writes a document that is not tied to a single vulnerability (for example a CSAF
    /// advisory that maps to several) and returns its document id.
    /// </summary>
    Task<string> PutDocumentAsync(
        string sourceId,
        string externalId,
        byte[] payload,
        string contentType,
        DateTimeOffset? sourceModified,
        CancellationToken ct);

    /// <summary>
    /// Enriches an existing finding with data that arrived since it was first matched.
    /// </summary>
    /// <param name="sourceId">The source the data came from.</param>
    /// <param name="candidate">The partial finding parsed from the new document.</param>
    /// <param name="createIfMissing">
    /// Whether to store the candidate as a finding in its own right when nothing matches it.
    /// </param>
    Task<SinkWriteResult> EnrichAsync(string sourceId, CanonicalFinding candidate, bool createIfMissing, CancellationToken ct);

    /// <summary>Appends an EPSS time-series point.</summary>
    Task<bool> AppendEpssAsync(EpssPoint point, CancellationToken ct);
}

/// <summary>
/// One intelligence source's transport and parsing, host-agnostic.
/// </summary>
public interface ISourceAdapter
{
    /// <summary>Static properties of the source.</summary>
    SourceDescriptor Descriptor { get; }

    /// <summary>
    /// Pulls everything published since <paramref name="cursor"/> and writes it to
    /// <paramref name="sink"/>.
    /// </summary>
    /// <remarks>
    /// Progress is reported as human-readable strings.
    /// </remarks>
    Task<SyncResult> SyncAsync(SyncCursor cursor, IRawSink sink, IProgress<string>? progress, CancellationToken ct);
}
