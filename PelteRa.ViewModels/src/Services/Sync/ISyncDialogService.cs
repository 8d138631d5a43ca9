namespace PelteRa.ViewModels.Services.Sync;

/// <summary>
/// filesOnDiskChanged defaults to null, and then a Get triggers no callback.
/// </summary>
public interface ISyncDialogService
{
    /// <summary>Shows the sync dialog. filesOnDiskChanged is called after the user
    /// chooses Get — the open project's files changed on the file system then, and
    /// the client reports the change through its FileSystemWatcher path, the same
    /// one a Git operation uses.</summary>
    void ShowSync(string repoPath, Action? filesOnDiskChanged = null);
}
