namespace PelteRa.Services.Configuration;

/// <summary>Creates the ReqIF import dialog and reports the user's choices. The dialog itself (WPF) lives in the client.</summary>
public interface IReqIfImportDialogCreator
{
    /// <summary>
    /// The counts arrive already computed; the dialog gets only the file name, not its contents.
    /// </summary>
    ReqIfImportChoices ShowDialog(string fileName, int specificationCount, int objectCount,
        IReadOnlyList<ReqIfImportAttributeRow> attributes, string defaultFolder);
}
