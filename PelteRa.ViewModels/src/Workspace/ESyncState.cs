/*
 * Sync states, from hidden and local-only through in sync, ToRecord, ToShare and ToGet, to
 * conflicts.
 */
namespace PelteRa.ViewModels.Workspace;

public enum ESyncState
{
    Hidden,
    LocalOnly,
    NoRemote,
    InSync,
    ToRecord,
    ToShare,
    ToGet,
    Conflicts
}
