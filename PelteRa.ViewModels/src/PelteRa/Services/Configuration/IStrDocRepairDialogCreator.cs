namespace PelteRa.Services.Configuration;

/// <summary>Asks to repair an unrecoverable STR.DOC and performs the repair.</summary>
public interface IStrDocRepairDialogCreator
{
    /// <summary>Prompts for repair (original moved to the repository).
    /// Returns true when the repair succeeded.</summary>
    bool ShowRepair(string fileName, string fullPath, string projectRoot);
}
