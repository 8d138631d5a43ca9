/*
 * Wraps a MigraDoc document and optional name in a MigraDocPrintDialog, then shows it through
 * ShowDialog.
 */
using PelteRa.Export.Pdf.Controls;

namespace PelteRa.Export.Pdf;

public static class MigraDocPrint
{
   public static void OpenPrintPreview(MigraDocCore.DocumentObjectModel.Document document, string? documentName = null)
   {
      MigraDocPrintDialog printDialog = new(document, documentName);

      printDialog.ShowDialog();
   }
}
