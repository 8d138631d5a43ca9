namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// Opens the read-only comparison of two .STR.DOC snapshots against the change
/// markers the engine embeds at checkpoint time.
/// </summary>
public interface IStrDocCompareDialogService
{
    /// <summary>
    /// Opens the read-only comparison of two .STR.DOC snapshots — label/path pairs
    /// for the header; carries back no outcome.
    /// </summary>
    void ShowCompare(string leftXml, string leftLabel, string leftPath, string rightXml, string rightLabel, string rightPath);
}
