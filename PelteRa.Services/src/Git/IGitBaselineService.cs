/*
 * Creates annotated baseline tags in a repository, lists them, and resolves a tag to its commit
 * SHA.
 */
using System.Collections.Generic;
using LibGit2Sharp;

namespace PelteRa.Services.Git;

public interface IGitBaselineService
{
    void CreateAnnotatedBaseline(string repoPath, string tagName, string message);
    IReadOnlyList<GitBaselineData> GetAnnotatedBaselines(string repoPath);
    string GetBaselineCommitSha(string repoPath, string tagName);
}
