/*
 * Keeps vulnerability findings, their source claims, aliases, identifier index, raw-object
 * metadata, EPSS history and per-source sync manifests in one SQLite file, or in memory for
 * OpenInMemory. Both factory methods open the connection and run EnsureSchema, which creates any
 * missing tables and seeds the Meta counters, before the store is returned. All reads and writes
 * go through the one connection via the private Exec and Scalar helpers, which bind null as SQL
 * NULL. Dates are stored as UTC round-trip strings and list fields as JSON text, and the mapping
 * helpers turn them back when a finding, manifest or EPSS point is read. Only UpsertFinding wraps
 * its statements in a transaction, so each finding's row, claims, aliases and index rows change
 * together.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Storage;

// Zero-infra embedded store: SQLite WAL in the single-writer service process. No server dependency; relational
// constraints/transactions/indexes/backup give structured-record durability, and WAL lets the service checkpoint,
// defragment, and back up at runtime.
//
// The embedded schema here is the whole-store contract, with cache_version bookkeeping in Meta and the CacheVersion
// column on Findings.
public sealed class CanonicalStore : IDisposable
{
    /// <summary>
    /// Only written into Meta when no schema_version row exists yet, so an existing file keeps the
    /// value it was created with.
    /// </summary>
    public const int SchemaVersion = 3;
    /// <summary>
    /// The single connection every command runs on; the store owns it and Dispose releases it.
    /// </summary>
    private readonly SqliteConnection m_conn;
    private CanonicalStore(SqliteConnection conn) { m_conn = conn; }

    /// <summary>
    /// Opens or creates the database file at dbPath and returns a store whose schema and Meta
    /// counters are ready to use.
    /// </summary>
    public static CanonicalStore Open(string dbPath)
    {
        // Pooling off: Dispose actually closes the connection, so the next Open starts a fresh connection.
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        conn.Open();
        var store = new CanonicalStore(conn);
        // Turns on WAL journaling and foreign-key enforcement for this connection before any table
        // is created or read.
        store.Exec("PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;");
        store.EnsureSchema();
        return store;
    }

    public static CanonicalStore OpenInMemory()
    {
        var conn = new SqliteConnection("Data Source=:memory:");
        conn.Open();
        var store = new CanonicalStore(conn);
        store.EnsureSchema();
        return store;
    }

    /// <summary>
    /// Safe to run on every open: each CREATE uses IF NOT EXISTS, so existing tables and indexes
    /// are left alone and no data is lost.
    /// </summary>
    private void EnsureSchema()
    {
        Exec(@"
CREATE TABLE IF NOT EXISTS Meta ( Key TEXT PRIMARY KEY, Value TEXT );

CREATE TABLE IF NOT EXISTS Findings (
    FindingId TEXT PRIMARY KEY, Type INTEGER, PrimaryIdentifier TEXT, PrimaryIdentifierUpper TEXT,
    Title TEXT, CanonicalDescription TEXT, Cwe TEXT, AffectedTechnologies TEXT, AffectedVersionExpr TEXT,
    Cpe TEXT, Purls TEXT, HardwareIds TEXT, SiliconSteppings TEXT, Published TEXT, LastSourceModified TEXT,
    State INTEGER, CvssWorst REAL, EpssScore REAL, EpssPercentile REAL, Kev INTEGER, KevAdded TEXT,
    ExploitState INTEGER, KnownPoc INTEGER, KnownRemediation TEXT, Confidence INTEGER,
    FirstRetrieved TEXT, LastRefreshed TEXT, NextReview TEXT, CacheVersion INTEGER, AffectedRanges TEXT, Potential TEXT );

CREATE INDEX IF NOT EXISTS IX_Findings_Primary ON Findings ( PrimaryIdentifierUpper );

-- Version-independent product identifiers, one row per (finding, kind, key), for deterministic matching.
CREATE TABLE IF NOT EXISTS FindingIndex (
    FindingId TEXT, Kind INTEGER, Value TEXT, ValueUpper TEXT );

CREATE INDEX IF NOT EXISTS IX_FindingIndex_Lookup ON FindingIndex ( Kind, ValueUpper );
CREATE INDEX IF NOT EXISTS IX_FindingIndex_Finding ON FindingIndex ( FindingId );

CREATE TABLE IF NOT EXISTS Aliases (
    Type INTEGER, Value TEXT, ValueUpper TEXT, IssuingAuthority TEXT, Confidence REAL, Evidence TEXT,
    FindingId TEXT, PRIMARY KEY ( Type, ValueUpper ) );

CREATE INDEX IF NOT EXISTS IX_Aliases_Value ON Aliases ( ValueUpper );
CREATE INDEX IF NOT EXISTS IX_Aliases_Finding ON Aliases ( FindingId );

CREATE TABLE IF NOT EXISTS SourceClaims (
    FindingId TEXT, SourceId TEXT, Kind INTEGER, Text TEXT, CvssVector TEXT, CvssScore REAL,
    AffectedExpr TEXT, Remediation TEXT, RawObjectHash TEXT, RetrievedUtc TEXT );

CREATE INDEX IF NOT EXISTS IX_Claims_Finding ON SourceClaims ( FindingId );

CREATE TABLE IF NOT EXISTS RawObjects (
    ContentHash TEXT PRIMARY KEY, SourceId TEXT, ExternalId TEXT, PayloadPath TEXT, RetrievedUtc TEXT,
    SourceModifiedUtc TEXT, ContentType TEXT, Headers TEXT, Signature INTEGER, ParserVersion TEXT,
    Parse INTEGER, SupersededByHash TEXT, FindingId TEXT );

CREATE INDEX IF NOT EXISTS IX_Raw_External ON RawObjects ( SourceId, ExternalId );

CREATE TABLE IF NOT EXISTS Epss (
    Cve TEXT, ScoreDate TEXT, Probability REAL, Percentile REAL, PRIMARY KEY ( Cve, ScoreDate ) );

CREATE TABLE IF NOT EXISTS Manifest (
    SourceId TEXT PRIMARY KEY, AdapterVersion TEXT, LastSuccessUtc TEXT, LastAttemptUtc TEXT,
    HighWaterMark TEXT, WindowStartUtc TEXT, WindowEndUtc TEXT, NextPollUtc TEXT, RecordCount INTEGER,
    LatestSourceRevision TEXT, CacheVersion INTEGER, IntegrityHash TEXT, LastError TEXT, RetryCount INTEGER,
    ETag TEXT, LastModified TEXT );");
        // INSERT OR IGNORE leaves an existing schema_version untouched, so reopening a store never
        // overwrites the value it already holds.
        Exec("INSERT OR IGNORE INTO Meta ( Key, Value ) VALUES ( 'schema_version', $v );",
             ("$v", SchemaVersion.ToString(CultureInfo.InvariantCulture)));
        // Seeding '0' here is what lets NextCacheVersion use a plain UPDATE. OR IGNORE keeps the
        // counter from being reset on reopen.
        Exec("INSERT OR IGNORE INTO Meta ( Key, Value ) VALUES ( 'cache_version', '0' );");
    }

    // Publisher-state-change cache signal: a monotonically increasing counter kept in Meta. Zero when nothing has ever
    // changed.
    public long CacheVersion()
    {
        // A missing row or a value that cannot be parsed as a long both read as 0.
        var v = Scalar("SELECT Value FROM Meta WHERE Key='cache_version';") as string;
        return v != null && long.TryParse(v, out var n) ? n : 0;
    }

    // Checkpoint the write-ahead log so committed intelligence is durable on its own store file. PRAGMA
    // wal_checkpoint(TRUNCATE) materializes the WAL into the database file and truncates the log, so a copy of just the
    // .sqlite file is a current, self-contained snapshot.
    public void Checkpoint()
    {
        // Runs outside any transaction on the shared connection, so it should be called while no
        // write transaction is open.
        Exec("PRAGMA wal_checkpoint(TRUNCATE);");
    }

    /// <summary>
    /// Reads the counter, adds one and writes it back, returning the new value; for example, a
    /// stored "4" becomes "5" and 5 is returned. The read and the write are separate statements
    /// with no transaction around them, so calls must not interleave. The UPDATE depends on the
    /// cache_version row that EnsureSchema seeds.
    /// </summary>
    public long NextCacheVersion()
    {
        long v = CacheVersion() + 1;
        Exec("UPDATE Meta SET Value=$v WHERE Key='cache_version';", ("$v", v.ToString(CultureInfo.InvariantCulture)));
        return v;
    }

    // ---- Global finding identity anchor (ADR-038): service-wide monotonic counter kept in Meta. ----
    public long NextFindingSequence()
    {
        // No finding_seq row is seeded in EnsureSchema, so the first call finds null and starts
        // from 0.
        var current = Scalar("SELECT Value FROM Meta WHERE Key='finding_seq';") as string;
        long v = current is not null && long.TryParse(current, out var n) ? n : 0L;
        v += 1;
        // INSERT OR REPLACE creates the row on first use, so the first call returns 1 and each
        // later call returns one more than the last.
        Exec("INSERT OR REPLACE INTO Meta ( Key, Value ) VALUES ( 'finding_seq', $v );", ("$v", v.ToString(CultureInfo.InvariantCulture)));
        return v;
    }

    // Raises finding_seq to atLeast when it stands lower, so NextFindingSequence continues past it.
    public void RaiseFindingSequence(long atLeast)
    {
        // The raise only moves the counter forward. For example, a stored 7 with atLeast 10 writes
        // 10, so the next NextFindingSequence returns 11. A stored 12 with atLeast 10 is left as
        // it is.
        var current = Scalar("SELECT Value FROM Meta WHERE Key='finding_seq';") as string;
        // When the row is missing or holds a value that cannot be parsed, the check fails and
        // atLeast is written.
        if (current is not null && long.TryParse(current, out var n) && n >= atLeast) return;
        Exec("INSERT OR REPLACE INTO Meta ( Key, Value ) VALUES ( 'finding_seq', $v );", ("$v", atLeast.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Same read, increment and write pattern as NextFindingSequence, but kept under its own
    /// ssv_seq key, so the two counters advance independently.
    /// </summary>
    public long NextSsvSequence()
    {
        var current = Scalar("SELECT Value FROM Meta WHERE Key='ssv_seq';") as string;
        long v = current is not null && long.TryParse(current, out var n) ? n : 0L;
        v += 1;
        Exec("INSERT OR REPLACE INTO Meta ( Key, Value ) VALUES ( 'ssv_seq', $v );", ("$v", v.ToString(CultureInfo.InvariantCulture)));
        return v;
    }

    // ---------------------------------------------------------------- findings + claims
    public void UpsertFinding(CanonicalFinding f)
    {
        // A single transaction covers the finding row, its claims, its aliases and its index rows.
        // If any statement throws, the transaction is disposed without Commit and none of the
        // changes are kept.
        using var tx = m_conn.BeginTransaction();
        // INSERT OR REPLACE on the FindingId primary key replaces the whole row, so every column
        // takes its value from f and nothing from the row it replaces.
        Exec(tx, @"INSERT OR REPLACE INTO Findings
( FindingId, Type, PrimaryIdentifier, PrimaryIdentifierUpper, Title, CanonicalDescription, Cwe,
  AffectedTechnologies, AffectedVersionExpr, Cpe, Purls, HardwareIds, SiliconSteppings, Published,
  LastSourceModified, State, CvssWorst, EpssScore, EpssPercentile, Kev, KevAdded, ExploitState,
  KnownPoc, KnownRemediation, Confidence, FirstRetrieved, LastRefreshed, NextReview, CacheVersion, AffectedRanges, Potential )
VALUES ( $id,$type,$pi,$piu,$title,$desc,$cwe,$tech,$ave,$cpe,$purls,$hw,$step,$pub,$lsm,$state,$cvss,
  $epss,$epssp,$kev,$kevd,$exp,$poc,$rem,$conf,$fr,$lr,$nr,$cv,$ranges,$pot );",
            ("$id", f.FindingId), ("$type", (int)f.Type), ("$pi", f.PrimaryIdentifier),
            ("$piu", f.PrimaryIdentifier?.ToUpperInvariant()), ("$title", f.Title), ("$desc", f.CanonicalDescription),
            ("$cwe", Json(f.Cwe)), ("$tech", Json(f.AffectedTechnologies)), ("$ave", f.AffectedVersionExpr),
            ("$cpe", Json(f.Cpe)), ("$purls", Json(f.Purls)), ("$hw", Json(f.HardwareIds)),
            ("$step", Json(f.SiliconSteppings)), ("$pub", Dt(f.Published)), ("$lsm", Dt(f.LastSourceModified)),
            ("$state", (int)f.State), ("$cvss", f.CvssWorst), ("$epss", f.EpssScore), ("$epssp", f.EpssPercentile),
            ("$kev", f.Kev ? 1 : 0), ("$kevd", Dt(f.KevAdded)), ("$exp", (int)f.ExploitState),
            ("$poc", f.KnownPoc ? 1 : 0), ("$rem", f.KnownRemediation), ("$conf", (int)f.Confidence),
            ("$fr", Dt(f.FirstRetrieved)), ("$lr", Dt(f.LastRefreshed)), ("$nr", Dt(f.NextReview)), ("$cv", f.CacheVersion),
            ("$ranges", Json(f.AffectedRanges)), ("$pot", f.Potential is null ? null : Json(f.Potential)));
        // Claims have no key of their own, so the old set is deleted and f.SourceClaims is written
        // again in full; running the upsert twice leaves one copy, not two.
        Exec(tx, "DELETE FROM SourceClaims WHERE FindingId=$id;", ("$id", f.FindingId));
        foreach (var c in f.SourceClaims)
            Exec(tx, @"INSERT INTO SourceClaims
( FindingId, SourceId, Kind, Text, CvssVector, CvssScore, AffectedExpr, Remediation, RawObjectHash, RetrievedUtc )
VALUES ( $id,$src,$kind,$text,$vec,$score,$ave,$rem,$hash,$ret );",
                ("$id", f.FindingId), ("$src", c.SourceId), ("$kind", (int)c.Kind), ("$text", c.Text),
                ("$vec", c.CvssVector), ("$score", c.CvssScore), ("$ave", c.AffectedExpr),
                ("$rem", c.Remediation), ("$hash", c.RawObjectHash), ("$ret", Dt(c.RetrievedUtc)));
        // The Aliases key is (Type, ValueUpper), so an alias that already belongs to another
        // finding is taken over by this one. ValueUpper is trimmed and upper-cased the same way
        // ResolveFindingId normalizes its query.
        foreach (var a in f.Aliases)
            Exec(tx, @"INSERT OR REPLACE INTO Aliases ( Type, Value, ValueUpper, IssuingAuthority, Confidence, Evidence, FindingId )
VALUES ( $t,$v,$vu,$auth,$conf,$ev,$id );", ("$t", (int)a.Type), ("$v", a.Value),
                ("$vu", (a.Value ?? string.Empty).Trim().ToUpperInvariant()), ("$auth", a.IssuingAuthority),
                ("$conf", a.Confidence), ("$ev", a.Evidence), ("$id", f.FindingId));
        // Rebuild the version-independent identifier index for this finding (the deterministic match path), fed by the
        // shared pure IdentifierKeys normalizer so the index and a query key can never diverge.
        Exec(tx, "DELETE FROM FindingIndex WHERE FindingId=$id;", ("$id", f.FindingId));
        // IndexEntriesFor is a lazy iterator, so its rows are produced here, while the transaction
        // is open.
        foreach (var (kind, val) in IndexEntriesFor(f))
            Exec(tx, "INSERT INTO FindingIndex ( FindingId, Kind, Value, ValueUpper ) VALUES ( $id,$k,$v,$vu );",
                ("$id", f.FindingId), ("$k", (int)kind), ("$v", val), ("$vu", val.ToUpperInvariant()));
        // Nothing written above is visible to other connections until this Commit succeeds.
        tx.Commit();
    }

    // The (kind, value) rows to index for one finding. Deterministic matching keys are the version-independent
    // base identifier (never a version) so a query cannot miss on a differing version. Sources:
    //   - each stored cpe  -> cpe base            (direct cpe_match + the common package<->CPE alias)
    //   - each stored purl -> purl base           (direct purl_match, and the purl fallback reaching a CPE-keyed finding)
    //   - each hardware id / silicon stepping     (direct hardware/firmware match)
    //   - each affected technology -> ecosystem   (direct ecosystem_match)
    //   - each affected range identifier (cpe: / purl:) -> its base, which is how a purl-only advisory's purl reaches
    //     the purl-fallback index
    private static IEnumerable<(FindingIndexKind, string)> IndexEntriesFor(CanonicalFinding f)
    {
        // Case-insensitive set of "kind|value" strings, so a value reached twice for one kind
        // gives only one row. For example, a cpe in f.Cpe and a cpe range with the same base give
        // one Cpe row, and "Foo" and "foo" of the same kind give one row.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // There is no fallback here: a cpe whose base comes back null or blank is skipped by Emit.
        foreach (var c in f.Cpe) { foreach (var e in Emit(FindingIndexKind.Cpe, PelteRa.Intelligence.Core.Indexing.IdentifierKeys.CpeBase(c))) yield return e; }
        foreach (var p in f.Purls) { foreach (var e in Emit(FindingIndexKind.Purl, PelteRa.Intelligence.Core.Indexing.IdentifierKeys.PurlBase(p))) yield return e; }
        // Hardware ids, steppings and technologies are indexed as they are, with no base
        // reduction.
        foreach (var h in f.HardwareIds) { foreach (var e in Emit(FindingIndexKind.Hardware, h)) yield return e; }
        foreach (var s in f.SiliconSteppings) { foreach (var e in Emit(FindingIndexKind.Stepping, s)) yield return e; }
        foreach (var t in f.AffectedTechnologies) { foreach (var e in Emit(FindingIndexKind.Ecosystem, t)) yield return e; }
        // Only ranges whose IdentifierKind is "cpe" or "purl", in any letter case, add rows. Any
        // other kind is ignored.
        foreach (var r in f.AffectedRanges)
        {
            // When no base can be derived, the full identifier is indexed, unlike the Cpe and
            // Purls lists above.
            if (string.Equals(r.IdentifierKind, "cpe", StringComparison.OrdinalIgnoreCase))
                foreach (var e in Emit(FindingIndexKind.Cpe, PelteRa.Intelligence.Core.Indexing.IdentifierKeys.CpeBase(r.Identifier) ?? r.Identifier)) yield return e;
            else if (string.Equals(r.IdentifierKind, "purl", StringComparison.OrdinalIgnoreCase))
                foreach (var e in Emit(FindingIndexKind.Purl, PelteRa.Intelligence.Core.Indexing.IdentifierKeys.PurlBase(r.Identifier) ?? r.Identifier)) yield return e;
        }

        // Local iterator that shares the seen set across every source above. It drops null, empty
        // and whitespace-only values.
        IEnumerable<(FindingIndexKind, string)> Emit(FindingIndexKind kind, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) yield break;
            // The key text uses the enum's name, so the same string under different kinds counts
            // as distinct.
            if (seen.Add(kind + "|" + value)) yield return (kind, value);
        }
    }

    // Deterministic identity: every finding carrying an exact version-independent identifier, by kind. Exact ==,
    // never a fuzzy score. Order unspecified.
    public IReadOnlyList<string> FindingIdsByIndex(FindingIndexKind kind, string value)
    {
        // Matching is on the upper-cased value, and the query value is also trimmed; a null value
        // becomes an empty string and matches nothing that Emit could have written.
        var ids = new List<string>();
        using var cmd = m_conn.CreateCommand();
        // DISTINCT guards against any duplicate rows, although IndexEntriesFor already emits each
        // kind and value once per finding.
        cmd.CommandText = "SELECT DISTINCT FindingId FROM FindingIndex WHERE Kind=$k AND ValueUpper=$v;";
        cmd.Parameters.AddWithValue("$k", (int)kind);
        cmd.Parameters.AddWithValue("$v", (value ?? string.Empty).Trim().ToUpperInvariant());
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }

    // Exact alias resolution (never a fuzzy guess, SDD section 17.2): a finding id, or null if the alias is unknown.
    public string? ResolveFindingId(string aliasValue, AliasType? type = null) =>
        type is null
            ? Scalar("SELECT FindingId FROM Aliases WHERE ValueUpper=$v LIMIT 1;", ("$v", (aliasValue ?? string.Empty).Trim().ToUpperInvariant())) as string
            : Scalar("SELECT FindingId FROM Aliases WHERE ValueUpper=$v AND Type=$t LIMIT 1;",
                ("$v", (aliasValue ?? string.Empty).Trim().ToUpperInvariant()), ("$t", (int)type)) as string;

    /// <summary>
    /// Loads the Findings row, then fills its Aliases and SourceClaims from their own tables, so
    /// the result matches what UpsertFinding wrote. Returns null when no row has that id.
    /// </summary>
    public CanonicalFinding? GetFinding(string findingId)
    {
        using var cmd = m_conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Findings WHERE FindingId=$id;";
        cmd.Parameters.AddWithValue("$id", findingId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var f = ReadFinding(r);
        // The row reader is closed first, so the alias and claim queries run with no other reader
        // open on this connection.
        r.Close();
        LoadAliases(f);
        LoadClaims(f);
        return f;
    }

    /// <summary>
    /// The null fallback is never used in practice, since COUNT(*) always returns a row.
    /// </summary>
    public long FindingCount() => Convert.ToInt64(Scalar("SELECT COUNT(*) FROM Findings;") ?? 0L, CultureInfo.InvariantCulture);

    public IReadOnlyList<string> AllFindingIds() => FindingIdQuery("SELECT FindingId FROM Findings;");

    /// <summary>
    /// Strictly greater than: for example, since 5 returns findings whose CacheVersion is 6 or
    /// more. Rows whose CacheVersion is NULL never match.
    /// </summary>
    public IReadOnlyList<string> FindingIdsSince(long sinceCacheVersion) =>
        FindingIdQuery("SELECT FindingId FROM Findings WHERE CacheVersion > $v;", ("$v", sinceCacheVersion));

    /// <summary>
    /// Runs a query whose first column is a finding id and collects that column as strings.
    /// </summary>
    private IReadOnlyList<string> FindingIdQuery(string sql, params (string, object?)[] ps)
    {
        var ids = new List<string>();
        using var cmd = m_conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v ?? (object)DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }

    // Raw-copy readers for the clean-slate migration (ADR-038): a reimport rebuilds findings under new identity but
    // inserts the raw objects verbatim, preserving the complete source-update history.
    public IReadOnlyList<(string SourceId, string ContentHash)> AllRawObjects()
    {
        // Reads only the source id and content hash of each raw object, in no set order.
        var list = new List<(string, string)>();
        using var cmd = m_conn.CreateCommand();
        cmd.CommandText = "SELECT SourceId, ContentHash FROM RawObjects;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    /// <summary>
    /// Returns every alias with the finding that owns it, the Type stored as an integer being cast
    /// back to AliasType.
    /// </summary>
    public IReadOnlyList<(AliasType Type, string Value, string FindingId)> AllAliasOwners()
    {
        var list = new List<(AliasType, string, string)>();
        using var cmd = m_conn.CreateCommand();
        cmd.CommandText = "SELECT Type, Value, FindingId FROM Aliases;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(((AliasType)r.GetInt64(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    // EPSS history (SDD section 13.8 trending)
    public EpssPoint? LatestEpss(string cve)
    {
        // Picking the newest row with ORDER BY on the ScoreDate text works because Dt writes every
        // date in the same UTC round-trip format, so text order and time order agree.
        using var cmd = m_conn.CreateCommand();
        cmd.CommandText = "SELECT Cve, ScoreDate, Probability, Percentile FROM Epss WHERE Cve=$c ORDER BY ScoreDate DESC LIMIT 1;";
        // Upper-cased to match AppendEpss, which stores the CVE the same way.
        cmd.Parameters.AddWithValue("$c", cve.ToUpperInvariant());
        using var r = cmd.ExecuteReader();
        // A ScoreDate that cannot be parsed becomes default(DateTimeOffset) instead of failing the
        // read.
        return r.Read() ? new EpssPoint(r.GetString(0), DtIn(r.GetString(1)) ?? default, r.GetDouble(2), r.GetDouble(3)) : null;
    }

    /// <summary>
    /// Keyed by (Cve, ScoreDate): a second point for the same CVE and date is dropped, and the
    /// values stored first are kept.
    /// </summary>
    public void AppendEpss(EpssPoint p) => Exec("INSERT OR IGNORE INTO Epss ( Cve, ScoreDate, Probability, Percentile ) VALUES ( $c,$d,$p,$pct );",
        ("$c", p.Cve.ToUpperInvariant()), ("$d", Dt(p.ScoreDate)), ("$p", p.Probability), ("$pct", p.Percentile));

    // ---------------------------------------------------------------- raw objects + manifest
    public void UpsertRawObject(RawObjectMeta m) => Exec(@"INSERT OR REPLACE INTO RawObjects
( ContentHash, SourceId, ExternalId, PayloadPath, RetrievedUtc, SourceModifiedUtc, ContentType, Headers,
  Signature, ParserVersion, Parse, SupersededByHash, FindingId )
VALUES ( $h,$src,$ext,$path,$ret,$mod,$ct,$hd,$sig,$pv,$parse,$sup,$fid );",
        ("$h", m.ContentHash), ("$src", m.SourceId), ("$ext", m.ExternalId), ("$path", m.PayloadPath),
        ("$ret", Dt(m.RetrievedUtc)), ("$mod", Dt(m.SourceModifiedUtc)), ("$ct", m.ContentType), ("$hd", m.Headers),
        ("$sig", (int)m.Signature), ("$pv", m.ParserVersion), ("$parse", (int)m.Parse),
        ("$sup", m.SupersededByHash), ("$fid", m.FindingId));

    /// <summary>
    /// Returns null when the source has no manifest row. Reading columns by name keeps the mapping
    /// correct whatever order SELECT * returns them in.
    /// </summary>
    public SyncManifestEntry? GetManifest(string sourceId)
    {
        using var cmd = m_conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Manifest WHERE SourceId=$s;";
        cmd.Parameters.AddWithValue("$s", sourceId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // Integer columns that are NULL read as 0, and RetryCount is narrowed from long to int.
        return new SyncManifestEntry
        {
            SourceId = Str(r, "SourceId") ?? sourceId, AdapterVersion = Str(r, "AdapterVersion"),
            LastSuccessUtc = DtIn(Str(r, "LastSuccessUtc")), LastAttemptUtc = DtIn(Str(r, "LastAttemptUtc")),
            HighWaterMark = Str(r, "HighWaterMark"), WindowStartUtc = DtIn(Str(r, "WindowStartUtc")),
            WindowEndUtc = DtIn(Str(r, "WindowEndUtc")), NextPollUtc = DtIn(Str(r, "NextPollUtc")),
            RecordCount = Long(r, "RecordCount"), LatestSourceRevision = Str(r, "LatestSourceRevision"),
            CacheVersion = Long(r, "CacheVersion"), IntegrityHash = Str(r, "IntegrityHash"),
            LastError = Str(r, "LastError"), RetryCount = (int)Long(r, "RetryCount"),
            ETag = Str(r, "ETag"), LastModified = Str(r, "LastModified")
        };
    }

    /// <summary>
    /// Replaces the whole row for SourceId, so any field left unset on e is stored as NULL rather
    /// than kept from the old row.
    /// </summary>
    public void UpsertManifest(SyncManifestEntry e) => Exec(@"INSERT OR REPLACE INTO Manifest
( SourceId, AdapterVersion, LastSuccessUtc, LastAttemptUtc, HighWaterMark, WindowStartUtc, WindowEndUtc,
  NextPollUtc, RecordCount, LatestSourceRevision, CacheVersion, IntegrityHash, LastError, RetryCount, ETag, LastModified )
VALUES ( $s,$av,$ls,$la,$hwm,$ws,$we,$np,$rc,$rev,$cv,$ih,$err,$retry,$etag,$lm );",
        ("$s", e.SourceId), ("$av", e.AdapterVersion), ("$ls", Dt(e.LastSuccessUtc)), ("$la", Dt(e.LastAttemptUtc)),
        ("$hwm", e.HighWaterMark), ("$ws", Dt(e.WindowStartUtc)), ("$we", Dt(e.WindowEndUtc)), ("$np", Dt(e.NextPollUtc)),
        ("$rc", e.RecordCount), ("$rev", e.LatestSourceRevision), ("$cv", e.CacheVersion), ("$ih", e.IntegrityHash),
        ("$err", e.LastError), ("$retry", e.RetryCount), ("$etag", e.ETag), ("$lm", e.LastModified));

    // ---------------------------------------------------------------- mapping helpers
    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = false };

    /// <summary>
    /// Maps the reader's current Findings row to a finding. PrimaryIdentifierUpper is not read
    /// back, since UpsertFinding derives it from PrimaryIdentifier.
    /// </summary>
    private static CanonicalFinding ReadFinding(SqliteDataReader r)
    {
        var f = new CanonicalFinding
        {
            FindingId = Str(r, "FindingId") ?? string.Empty, Type = (FindingType)Long(r, "Type"),
            PrimaryIdentifier = Str(r, "PrimaryIdentifier"), Title = Str(r, "Title"), CanonicalDescription = Str(r, "CanonicalDescription"),
            AffectedVersionExpr = Str(r, "AffectedVersionExpr"), Published = DtIn(Str(r, "Published")),
            LastSourceModified = DtIn(Str(r, "LastSourceModified")), State = (FindingState)Long(r, "State"),
            CvssWorst = Dbl(r, "CvssWorst"), EpssScore = Dbl(r, "EpssScore"), EpssPercentile = Dbl(r, "EpssPercentile"),
            Kev = Long(r, "Kev") != 0, KevAdded = DtIn(Str(r, "KevAdded")), ExploitState = (ExploitState)Long(r, "ExploitState"),
            KnownPoc = Long(r, "KnownPoc") != 0, KnownRemediation = Str(r, "KnownRemediation"),
            Confidence = (SourceConfidence)Long(r, "Confidence"), FirstRetrieved = DtIn(Str(r, "FirstRetrieved")),
            LastRefreshed = DtIn(Str(r, "LastRefreshed")), NextReview = DtIn(Str(r, "NextReview")),
            CacheVersion = Long(r, "CacheVersion")
        };
        // List columns hold JSON arrays; a missing or malformed value leaves the list empty
        // instead of failing the read.
        AddAll(f.Cwe, Str(r, "Cwe"));
        AddAll(f.AffectedTechnologies, Str(r, "AffectedTechnologies"));
        AddAll(f.Cpe, Str(r, "Cpe"));
        AddAll(f.Purls, Str(r, "Purls"));
        AddAll(f.HardwareIds, Str(r, "HardwareIds"));
        AddAll(f.SiliconSteppings, Str(r, "SiliconSteppings"));
        AddRanges(f.AffectedRanges, Str(r, "AffectedRanges"));
        var pot = Str(r, "Potential");
        // Malformed Potential JSON is swallowed and leaves Potential null, the same as an empty
        // column.
        if (pot is { Length: > 0 }) { try { f.Potential = JsonSerializer.Deserialize<PotentialInfo>(pot, s_json); } catch (JsonException) { } }
        return f;
    }

    /// <summary>
    /// Adds the finding's aliases to f.Aliases. A NULL Confidence is read as 1.0.
    /// </summary>
    private void LoadAliases(CanonicalFinding f)
    {
        using var cmd = m_conn.CreateCommand();
        cmd.CommandText = "SELECT Type, Value, IssuingAuthority, Confidence, Evidence FROM Aliases WHERE FindingId=$id;";
        cmd.Parameters.AddWithValue("$id", f.FindingId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) f.Aliases.Add(new Alias(Str(r, "Value") ?? string.Empty, (AliasType)Long(r, "Type"),
            Str(r, "IssuingAuthority"), Dbl(r, "Confidence") ?? 1.0, Str(r, "Evidence")));
    }

    /// <summary>
    /// Adds the finding's source claims to f.SourceClaims, mapping the columns back to the
    /// constructor order that UpsertFinding wrote them in.
    /// </summary>
    private void LoadClaims(CanonicalFinding f)
    {
        using var cmd = m_conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM SourceClaims WHERE FindingId=$id;";
        cmd.Parameters.AddWithValue("$id", f.FindingId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) f.SourceClaims.Add(new SourceClaim(Str(r, "SourceId") ?? string.Empty, (ClaimKind)Long(r, "Kind"),
            Str(r, "Text"), Str(r, "CvssVector"), Dbl(r, "CvssScore"), Str(r, "AffectedExpr"),
            Str(r, "Remediation"), Str(r, "RawObjectHash"), DtIn(Str(r, "RetrievedUtc"))));
    }

    /// <summary>
    /// Runs the statement with no transaction attached.
    /// </summary>
    private void Exec(string sql, params (string, object?)[] ps) => Exec(null, sql, ps);
    /// <summary>
    /// Each null parameter value is bound as DBNull, so a null in C# is stored as SQL NULL.
    /// </summary>
    private void Exec(SqliteTransaction? tx, string sql, params (string, object?)[] ps)
    {
        using var cmd = m_conn.CreateCommand();
        if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null both when no row matches and when the value is SQL NULL, so callers test one
    /// case for both.
    /// </summary>
    private object? Scalar(string sql, params (string, object?)[] ps)
    {
        using var cmd = m_conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v ?? (object)DBNull.Value);
        var o = cmd.ExecuteScalar();
        return o is DBNull ? null : o;
    }

    /// <summary>
    /// Compact JSON for the list columns and Potential.
    /// </summary>
    private static string Json(object value) => JsonSerializer.Serialize(value, s_json);
    private static void AddAll(List<string> target, string? json)
    {
        // A null or blank column adds nothing; it is not treated as an error.
        if (string.IsNullOrWhiteSpace(json)) return;
        try { var l = JsonSerializer.Deserialize<List<string>>(json, s_json); if (l != null) target.AddRange(l); } catch (JsonException) { }
    }
    private static void AddRanges(List<AffectedRange> target, string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        try { var l = JsonSerializer.Deserialize<List<AffectedRange>>(json, s_json); if (l != null) target.AddRange(l); } catch (JsonException) { }
    }
    /// <summary>
    /// Converts to UTC before writing the "O" round-trip format, so every stored date shares the
    /// same offset and string order follows time order. Null stays null.
    /// </summary>
    private static string? Dt(DateTimeOffset? d) => d?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Blank or unparseable text gives null. RoundtripKind keeps the offset that Dt wrote.
    /// </summary>
    private static DateTimeOffset? DtIn(string? s) =>
        string.IsNullOrWhiteSpace(s) || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? null : d;
    /// <summary>
    /// Column lookups are by name, so they depend on the table's column names and not on the SELECT
    /// order.
    /// </summary>
    private static string? Str(SqliteDataReader r, string col) { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : r.GetString(i); }
    private static long Long(SqliteDataReader r, string col) { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? 0 : r.GetInt64(i); }
    private static double? Dbl(SqliteDataReader r, string col) { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : r.GetDouble(i); }
    /// <summary>
    /// With pooling off this closes the underlying connection, and an in-memory database is
    /// discarded.
    /// </summary>
    public void Dispose() => m_conn.Dispose();
}
