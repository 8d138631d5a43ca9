namespace PelteRa.Intelligence.Sources.Adapters.Osv;

/// <summary>
/// Result of a page-shaped fetch: a parsed batch, the entries that could not
/// be parsed, and the high-water mark inside the batch.
/// </summary>
public sealed record OsvBatch(
    IReadOnlyList<SyncItem> Items,
    IReadOnlyList<DeadLetter> DeadLetters,
    DateTimeOffset? MaxModified);
