/*
 * Data types an imported Excel column can map to, plus NotImported.
 */
namespace PelteRa.ViewModels.Dialogs.Import;

public enum EExcelImportColumnType
{
    PlainText,
    RichText,
    Integer,
    Real,
    Date,
    Boolean,
    Selection,
    NotImported
}
