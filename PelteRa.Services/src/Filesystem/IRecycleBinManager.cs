namespace PelteRa.Services.Filesystem;

/// <summary>
/// Service for recycle bin operations: deleting, restoring and clearing items.
/// </summary>
public interface IRecycleBinManager
{
    /// <summary>
    /// Moves a file or directory to the OS-native recycle bin.
    /// </summary>
    IRecycleBinItemHandle Delete(string path);

    /// <summary>
    /// Restores a previously deleted item to its original location.
    /// </summary>
    void Restore(IRecycleBinItemHandle handle);

    /// <summary>
    /// Empties the recycle bin. Unlike Delete and Restore, it is not tied to one item handle.
    /// </summary>
    void Clear();
}
