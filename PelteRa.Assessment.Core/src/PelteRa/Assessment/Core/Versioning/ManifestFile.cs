namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// One content file's record in <c>Manifest/manifest.json</c>.
/// </summary>
/// <param name="Path">Relative path from the asset root, always with '/' separators (Windows-authored, so the manifest is portable).</param>
/// <param name="Sha256">Lowercase hex SHA-256 of the file content (<see cref="FileHash.Sha256(byte[])"/>).</param>
/// <param name="Size">File size in bytes.</param>
public sealed record ManifestFile(string Path, string Sha256, long Size);
