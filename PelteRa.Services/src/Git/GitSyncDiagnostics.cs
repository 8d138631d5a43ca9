using PelteRa.Assessment.Core;
using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// The measured outcome of a one-way backup. Carries what actually
/// landed — never claims a version the remote didn't accept.
/// </summary>
public sealed record SyncResult(
    SyncOutcome Outcome,
    int Ahead,
    int Behind,
    IReadOnlyList<string> ConflictedPaths,
    string Message);

/// <summary>The three versions of a conflicted file, from its index stages.</summary>
public sealed record ConflictVersions(string? Base, string? Ours, string? Theirs);
