/*
 * Keeps a per-repository audit log as JSON lines, loading the whole file or appending one entry at
 * a time. Append reads only the last non-empty line by scanning the file backwards, then passes
 * that entry to a new AuditTrail as the basis for the entry it builds. The serialized entry is
 * appended to the file, and the file hash stands in when no manifest reference is given.
 */
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Governance;

/// <summary>Read/append service for the per-repository audit trail at <c>&lt;repoRoot&gt;/.peltera/audit/log.jsonl</c>.</summary>
public sealed class ProjectAuditService
{
    public static string LogPath(string repoRoot)
        => Path.Combine(repoRoot, ".peltera", "audit", "log.jsonl");

    public AuditTrail Load(string repoRoot)
    {
        var path = LogPath(repoRoot);
        // A missing log yields an empty trail rather than an error.
        if (!File.Exists(path)) return new AuditTrail();
        return AuditTrail.FromJsonl(File.ReadAllText(path));
    }

    /// <summary>A document's event passes the content hash it concerns as <paramref name="fileHash"/>, kept as the entry's hash evidence; the trail has no field for <paramref name="documentId"/>.</summary>
    public AuditEntry Append(string repoRoot, string actor, string action, string target, string summary, string? refCommit = null, string? refManifest = null, Guid? documentId = null, string? fileHash = null)
    {
        var path = LogPath(repoRoot);
        var lastEntry = ReadLastEntry(path);
        // The basis holds at most one entry, whatever the size of the log.
        var basis = new AuditTrail(lastEntry is null ? null : [lastEntry]);
        var entry = basis.Append(actor, action, target, summary, refCommit, refManifest ?? fileHash);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, AuditTrail.ToJsonlLine(entry));
        return entry;
    }

    private static AuditEntry? ReadLastEntry(string path)
    {
        if (!File.Exists(path)) return null;
        var lastLine = ReadLastNonEmptyLine(path);
        if (lastLine is null) return null;
        return AuditTrail.FromJsonl(lastLine).Entries.LastOrDefault();
    }

    private static string? ReadLastNonEmptyLine(string path)
    {
        // FileShare.ReadWrite lets the read go ahead while other handles have the file open for
        // writing.
        using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var length = fs.Length;
        if (length == 0) return null;
        var chunkSize = 4096;
        var startByte = length;
        var found = false;
        var buffer = new List<byte>();
        // Reads 4096-byte chunks from the end toward the start, collecting bytes in reverse. For
        // example, a 10000-byte file is read at offsets 5904 and 1808, then at 0 with 1808 bytes.
        while (startByte > 0)
        {
            var readLen = (int)Math.Min(chunkSize, startByte);
            startByte -= readLen;
            fs.Seek(startByte, SeekOrigin.Begin);
            var block = new byte[readLen];
            var got = fs.Read(block, 0, readLen);
            for (var i = got - 1; i >= 0; i--)
            {
                var b = block[i];
                if (b == (byte)'\n')
                {
                    // Newlines seen before any content byte are trailing, so they are skipped and
                    // a file ending in a newline still returns its last record.
                    if (!found) continue;
                    buffer.Reverse();
                    return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
                }
                else if (b == (byte)'\r') { }
                else found = true;
                buffer.Add(b);
            }
        }
        // Reaching the start of the file without a newline means the whole content is one line.
        if (!found) return null;
        buffer.Reverse();
        return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
    }
}
