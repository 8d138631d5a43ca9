/*
 * Shows the diff of two headed file contents, with an isStrdoc flag.
 */
namespace PelteRa.ViewModels.Services.FileDiff;

public interface IFileDiffDialogService
{
    void ShowFileDiff(string headerA, string contentA, string headerB, string contentB, string fileName, bool isStrdoc);
}
