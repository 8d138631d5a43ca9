namespace PelteRa.Services.Filesystem;

/// <summary>
/// An item moved to the recycle bin by <see cref="IRecycleBinManager.Delete"/>; handed back to
/// <see cref="IRecycleBinManager.Restore"/> to put it where it was.
/// </summary>
public interface IRecycleBinItemHandle
{
}
