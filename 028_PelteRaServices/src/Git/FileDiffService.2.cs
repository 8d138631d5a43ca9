using System.Collections.Generic;

namespace PelteRa.Services.Git;

/// <summary>
/// Each line returned by ComputeDiff is tagged with one of these.
/// </summary>
public enum EFileDiffLineKind
{
    Unchanged,
    Added,
    Removed
}

public interface IFileDiffService
{
    /// <summary>
    /// Computes a line-based diff between two text contents.
    /// </summary>
    IReadOnlyList<FileDiffLine> ComputeDiff(string contentA, string contentB);
}
