using System.Text;
using System.Text.Json;

namespace PelteRa.Assessment.Core.Versioning;

// AuditTrail — the hash-chained, append-only record of assessment actions (design.md §4).
//
// Each entry stores a SHA-256 over its fields and the previous entry's hash
// (PrevHash), so truncating, deleting or editing ANY entry breaks the chain and
// Verify reports the first broken seq.

/// <summary>
/// One hash-chained audit record (one JSON object per line of the jsonl form).
/// EntryHash is the SHA-256 (<see cref="FileHash.Sha256(string)"/>) of the entry's
/// fields joined by newlines (a JSON array of them when one besides the summary holds a
/// newline): the Seq, the timestamp, the event fields and PrevHash — so the record chains
/// exactly as it is read without re-rendering anything.
/// </summary>
/// <param name="Seq">1-based event sequence number.</param>
/// <param name="TimestampUtc">When the event happened (UTC, ISO-8601 on the wire).</param>
/// <param name="Actor">Who did it (user id/name, or "system" for revert actions).</param>
/// <param name="Action">The event kind, e.g. AnswerEdited, ScopeChanged, RevisionBumped, Reverted, KmodifiedMarked.</param>
/// <param name="Target">What it touched (question id, scope name, "Metadata.xml", "version").</param>
/// <param name="Summary">Free human-readable description of the change.</param>
/// <param name="RefCommit">The VCS commit the event refers to (used by the Reverted action to point at the restored commit).</param>
/// <param name="RefManifestSha256">The versions.jsonl manifestSha256 of the version record the event is tied to, or null.</param>
/// <param name="PrevHash">The previous entry's EntryHash — <see cref="AuditTrail.Genesis"/> (64 zeroes) for the first entry. Its link with EntryHash is the chain.</param>
/// <param name="EntryHash">SHA-256 over this entry's fields (see class summary) — what the next entry's PrevHash references.</param>
public sealed record AuditEntry(
    int Seq,
    DateTimeOffset TimestampUtc,
    string Actor,
    string Action,
    string Target,
    string Summary,
    string RefCommit,
    string RefManifestSha256,
    string PrevHash,
    string EntryHash);

/// <summary>
/// The hash-chained audit trail. No IO; callers may pass <c>whenUtc</c>, and it is
/// verifiable offline: each entry's EntryHash is SHA-256 over that entry's
/// fields, and PrevHash links it to the previous entry's EntryHash starting
/// from <see cref="Genesis"/>.
/// </summary>
public sealed class AuditTrail
{
    /// <summary>
    /// The previous-hash of the first entry: 64 zeroes (the SHA-256 all-zero sentinel).
    /// </summary>
    public const string Genesis = "0000000000000000000000000000000000000000000000000000000000000000";

    private readonly List<AuditEntry> m_entries;

    /// <summary>
    /// Loads an existing trail. Entries are sorted by Seq regardless of input order.
    /// </summary>
    public AuditTrail(IEnumerable<AuditEntry>? existing = null)
    {
        // A null input gives an empty trail; entries with duplicate Seq keep their relative input
        // order.
        m_entries = existing?.OrderBy(e => e.Seq).ToList() ?? new List<AuditEntry>();
    }

    /// <summary>The chain in Seq order.</summary>
    public IReadOnlyList<AuditEntry> Entries => m_entries;

    /// <summary>
    /// Appends one event to the chain and returns it. Seq is last+1 (1 for the
    /// first entry); PrevHash is the previous entry's EntryHash — <see cref="Genesis"/>
    /// for the first; EntryHash is the SHA-256 of the entry's fields, so the chain
    /// holds by construction.
    /// </summary>
    /// <param name="actor">Who did it (user id/name, or "system" for revert actions).</param>
    /// <param name="action">The event kind, e.g. AnswerEdited, ScopeChanged, RevisionBumped, Reverted, KmodifiedMarked.</param>
    /// <param name="target">What it touched (question id, scope name, "Metadata.xml", "version").</param>
    /// <param name="summary">Free human-readable description of the change.</param>
    /// <param name="refCommit">The VCS commit the event refers to (the Reverted action points at the restored commit).</param>
    /// <param name="refManifestSha256">The versions.jsonl manifestSha256 of the version record the event is tied to, or null.</param>
    /// <param name="whenUtc">Caller-supplied clock reading; defaults to UtcNow when omitted (the core stays testable).</param>
    public AuditEntry Append(
        string actor,
        string action,
        string target,
        string summary,
        string? refCommit = null,
        string? refManifestSha256 = null,
        DateTimeOffset? whenUtc = null)
    {
        // Seq continues from the last entry's Seq rather than from Count, so a loaded trail with
        // gaps continues after its highest Seq.
        var seq = m_entries.Count == 0 ? 1 : m_entries[m_entries.Count - 1].Seq + 1;
        var previous = m_entries.Count == 0 ? Genesis : m_entries[m_entries.Count - 1].EntryHash;

        // Normalising to UTC before hashing makes the stored timestamp and the hashed "O" string
        // agree; an offset other than zero would render differently.
        var ts = (whenUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
        // The hash covers the previous entry's EntryHash, so changing any earlier entry changes
        // every later hash.
        var entryHash = ComputeHash(seq, ts, actor, action, target, summary, refCommit, refManifestSha256, previous);
        var entry = new AuditEntry(
            Seq: seq,
            TimestampUtc: ts,
            Actor: actor,
            Action: action,
            Target: target,
            Summary: summary,
            RefCommit: refCommit,
            RefManifestSha256: refManifestSha256,
            PrevHash: previous,
            EntryHash: entryHash);
        m_entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Recomputes every entry's EntryHash and checks its PrevHash link, starting from
    /// <see cref="Genesis"/>.
    /// </summary>
    /// <returns>
    /// <c>(true, null)</c> when the chain is intact; otherwise (false, Seq) where Seq is the
    /// first entry that fails either the EntryHash recomputation or the PrevHash link.
    /// </returns>
    public (bool Ok, int? BrokenAtSeq) Verify()
    {
        var prev = Genesis;
        // Verify orders by Seq again even though the list is already sorted, so it does not depend
        // on the constructor's ordering.
        foreach (var entry in m_entries.OrderBy(e => e.Seq))
        {
            var recomputed = ComputeHash(
                entry.Seq, entry.TimestampUtc, entry.Actor, entry.Action, entry.Target,
                entry.Summary, entry.RefCommit, entry.RefManifestSha256, prev);
            // Both checks are needed: the PrevHash test catches a removed or reordered entry, and
            // the recomputation catches an edited field.
            if (entry.PrevHash != prev || entry.EntryHash != recomputed)
            {
                return (false, entry.Seq);
            }
            prev = entry.EntryHash;
        }
        return (true, null);
    }

    /// <summary>
    /// The hashed form of the entry: its fields joined by a newline in fixed order —
    /// Seq, ISO-8601 timestamp, actor, action, target, summary, RefCommit ("" if null),
    /// RefManifestSha256 ("" if null), PrevHash — or, when a field other than the summary
    /// contains a newline, the same fields as a JSON array. The timestamp is the "O" round-trip
    /// form, which is identical after a JSON round-trip, so the recomputation yields
    /// the same hash.
    /// </summary>
    private static string ComputeHash(
        int seq,
        DateTimeOffset ts,
        string actor,
        string action,
        string target,
        string summary,
        string? refCommit,
        string? refManifest,
        string prevHash)
    {
        // Fields are joined by newline. Newlines in the summary alone leave every field fixed by the
        // five separators before it and the three after it; a newline in another field could shift
        // text between adjacent fields and still give the same joined string, so such an entry
        // hashes its fields as a JSON array instead, which starts with '[' as no joined form does.
        var fields = new[]
        {
            seq.ToString(),
            ts.ToString("O"),
            actor,
            action,
            target,
            summary,
            refCommit ?? string.Empty,
            refManifest ?? string.Empty,
            prevHash,
        };
        var projected = (actor + action + target + refCommit + refManifest).Contains('\n') ? JsonSerializer.Serialize(fields) : string.Join('\n', fields);
        return FileHash.Sha256(projected);
    }

    /// <summary>
    /// One JSON object per line, with a trailing newline in Seq order, empty string when the
    /// trail is empty.
    /// </summary>
    public string ToJsonl()
    {
        var sb = new StringBuilder();
        foreach (var entry in m_entries.OrderBy(e => e.Seq))
        {
            sb.Append(ToJsonlLine(entry));
        }
        return sb.ToString();
    }

    /// <summary>Serializes one entry to a single JSON line with a trailing newline.</summary>
    public static string ToJsonlLine(AuditEntry entry)
    {
        // The serializer's default options are used, so property names stay in PascalCase and
        // FromJsonl must read them with the same defaults.
        return JsonSerializer.Serialize(entry) + "\n";
    }

    /// <summary>
    /// Parses the jsonl: lines are split on '\n', trimmed, and empty lines are skipped;
    /// each remaining line is deserialized to one <see cref="AuditEntry"/>.
    /// </summary>
    public static AuditTrail FromJsonl(string jsonl)
    {
        var entries = new List<AuditEntry>();
        // Splitting on '\n' and trimming also absorbs CRLF line endings.
        foreach (var raw in jsonl.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // A malformed line throws JsonException, so one bad line fails the whole load rather
            // than being skipped.
            var entry = JsonSerializer.Deserialize<AuditEntry>(line);
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }
        // The constructor re-sorts by Seq, so the line order in the file does not matter;
        // tampering is detected only by calling Verify.
        return new AuditTrail(entries);
    }
}
