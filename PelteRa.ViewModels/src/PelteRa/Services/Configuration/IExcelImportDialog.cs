using PelteRa.Interop.Excel;

namespace PelteRa.Services.Configuration;

/// <summary>
/// The CSV overload takes a reader rather than text, so the file can be decoded again for each
/// encoding chosen; detectedEncoding may be null.
/// </summary>
public interface IExcelImportDialogCreator
{
    /// <summary>Create the dialog for a (multi-sheet) Excel import.</summary>
    IExcelImportDialog CreateDialog(string fileName, IReadOnlyList<ExcelSheet> worksheets);

    /// <summary>Create the dialog for a single-sheet (CSV) import. The file text
    /// is decoded with the user-chosen character encoding through readText.</summary>
    IExcelImportDialog CreateDialog(string fileName, Func<System.Text.Encoding, string> readText, string? detectedEncoding = null);
}

public interface IExcelImportDialog
{
    ExcelImportChoices Choices { get; }

    bool? ShowDialog();
}
