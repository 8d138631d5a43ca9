/*
 * Immutable record of a version change: type, descriptive texts, chosen files, baseline and push
 * flags.
 */
using System.Collections.Generic;

namespace PelteRa.Services.Git;

public record VersionRequest(EVersionChangeType ChangeType, string Summary, string Motivation, string Changes, string Impact, string Reference, IReadOnlyList<string> SelectedFiles, bool CreateBaseline, bool PushAfterCommit);
