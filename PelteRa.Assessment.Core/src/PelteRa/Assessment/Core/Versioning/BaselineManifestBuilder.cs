/*
 * Builds baseline manifests from file bytes, fixes their SHA-256 fingerprint, and copies them with
 * approvals added or cleared. The hash covers only the identity fields and the file list, so
 * approvals and RequiredApprovals never change ManifestSha256 and the With methods need no rehash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>Builds deterministic manifests and hashes them with SHA-256 only.</summary>
public static class BaselineManifestBuilder
{
    /// <summary>
    /// Shared by ToJson and FromJson; indented, and null properties such as an absent GitCommit or
    /// KeyId are still written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    public static BaselineManifest Build(
        string id,
        string name,
        string scope,
        string author,
        string? gitCommit,
        IEnumerable<(string Path, byte[] Bytes)> files,
        DateTimeOffset createdUtc)
    {
        // Paths are normalised before an ordinal sort, so the order files arrive in does not
        // matter.
        var manifestFiles = files
            .Select(f => new ManifestFile(Normalize(f.Path), FileHash.Sha256(f.Bytes), f.Bytes.LongLength))
            .OrderBy(f => f.Path, StringComparer.Ordinal)
            .ToList();

        var hash = ComputeManifestHash(id, name, scope, createdUtc, author, gitCommit, manifestFiles);

        return new BaselineManifest(
            id,
            name,
            scope,
            createdUtc,
            author,
            gitCommit,
            manifestFiles,
            hash,
            Array.Empty<ApprovalRecord>());
    }

    public static string ComputeManifestHash(BaselineManifest m) =>
        ComputeManifestHash(m.Id, m.Name, m.Scope, m.CreatedUtc, m.Author, m.GitCommit, m.Files);

    /// <summary>
    /// Fields go one per line, then one tab-separated path, hash and size line per file, and the
    /// whole text is hashed.
    /// </summary>
    private static string ComputeManifestHash(
        string id,
        string name,
        string scope,
        DateTimeOffset createdUtc,
        string author,
        string? gitCommit,
        IReadOnlyList<ManifestFile> files)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(id).Append('\n');
        sb.Append(name).Append('\n');
        sb.Append(scope).Append('\n');
        // Converted to UTC before round-trip formatting, so the same instant given with different
        // offsets yields the same hash.
        sb.Append(createdUtc.ToUniversalTime().ToString("O")).Append('\n');
        sb.Append(author).Append('\n');
        // A null commit hashes the same as an empty one.
        sb.Append(gitCommit ?? string.Empty).Append('\n');
        // Sorted again because a manifest read back through FromJson may list files in any order.
        foreach (var f in files.OrderBy(x => x.Path, StringComparer.Ordinal))
        {
            sb.Append(f.Path).Append('\t').Append(f.Sha256).Append('\t').Append(f.Size).Append('\n');
        }

        return FileHash.Sha256(sb.ToString());
    }

    /// <summary>
    /// Appends without removing duplicates and leaves RequiredApprovals as it is.
    /// </summary>
    public static BaselineManifest WithApproval(BaselineManifest manifest, ApprovalRecord approval) =>
        manifest with { Approvals = manifest.Approvals.Append(approval).ToList() };

    /// <summary>
    /// Adds an approval and, unless already declared, declares how many signatures the
    /// baseline needs before it is Approved.
    /// </summary>
    public static BaselineManifest WithApproval(BaselineManifest manifest, ApprovalRecord approval, int requiredSigners) =>
        manifest with
        {
            Approvals = manifest.Approvals.Append(approval).ToList(),
            RequiredApprovals = manifest.RequiredApprovals ?? (requiredSigners > 1 ? requiredSigners : null)
        };

    /// <summary>
    /// Also clears the threshold, so a later three-argument WithApproval can declare it afresh.
    /// </summary>
    public static BaselineManifest WithoutApprovals(BaselineManifest manifest) =>
        manifest with { Approvals = Array.Empty<ApprovalRecord>(), RequiredApprovals = null };

    public static string ToJson(BaselineManifest manifest) => JsonSerializer.Serialize(manifest, Json);

    /// <summary>
    /// Returns null when the text is the JSON literal null.
    /// </summary>
    public static BaselineManifest? FromJson(string json) =>
        JsonSerializer.Deserialize<BaselineManifest>(json, Json);

    /// <summary>
    /// For example \docs\a.txt becomes docs/a.txt.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');
}
