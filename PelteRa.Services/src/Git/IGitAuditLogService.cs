/*
 * Reads a repository's audit entries, optionally narrowed by a filter.
 */
using System.Collections.Generic;
using LibGit2Sharp;

namespace PelteRa.Services.Git;

public interface IGitAuditLogService
{
    IReadOnlyList<GitAuditEntry> GetAuditEntries(string repoPath, GitAuditFilter filter = null);
}
