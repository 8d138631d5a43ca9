using System.Collections.Generic;

namespace PelteRa.Services.Git;

public interface IFileDiffService
{
    /// <summary>
    /// Computes a line-based diff between two text contents.
    /// </summary>
    IReadOnlyList<FileDiffLine> ComputeDiff(string contentA, string contentB);
}
