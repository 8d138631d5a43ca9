using System;

namespace PelteRa.Services.Governance;

/// <summary>
/// A managed project document's two addresses: the stable <see cref="ProjectRelativePath"/> sidecars, the manifest
/// and the audit log key on, and the current <see cref="FullPath"/> actions run against.
/// </summary>
public sealed record ProjectDocumentRef(string ProjectRelativePath, string FullPath, Guid? DocumentId);
