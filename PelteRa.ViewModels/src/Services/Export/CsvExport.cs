namespace PelteRa.ViewModels.Services.Export;

/// <summary>
/// Writes the CURRENT PRESENTATION of a record to a file the person chose — "what I see, export to CSV".
/// Deliberately presentation-shaped: the headers and rows are what the list renders, so the file
/// matches the screen rather than a re-derivation of the data.
///
/// CSV only, because it is the format every second tool accepts without a model. A failed write is
/// said to the person, not hidden.
/// </summary>
public static class CsvExport
{
    /// <summary>
    /// Ask for a file and write <paramref name="headers"/> + <paramref name="rows"/> as RFC-4180 CSV
    /// (UTF-8 with BOM — the encoding every spreadsheet version agrees to open without asking). Returns
    /// whether a file was written.
    /// </summary>
    public static bool Save(string suggestedName, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export",
            FileName = suggestedName,
            Filter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
        };
        // A cancelled dialog writes nothing and reports false.
        if (dialog.ShowDialog() != true) return false;
        try
        {
            var text = new System.Text.StringBuilder();
            // Headers are escaped the same way as data cells.
            text.AppendLine(string.Join(",", Escape(headers)));
            foreach (var row in rows) text.AppendLine(string.Join(",", Escape(row)));
            // The whole file is built in memory first, so a failed write never leaves a partial
            // file from a half-finished loop.
            System.IO.File.WriteAllText(dialog.FileName, text.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including one raised while enumerating rows, is shown to the person
            // instead of thrown.
            System.Windows.MessageBox.Show("Could not write the file:\n" + ex.Message, "Export", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>RFC 4180: a field containing a comma, a quote, or a line break is quoted, with inner quotes doubled.</summary>
    private static IEnumerable<string> Escape(IReadOnlyList<string> fields)
    {
        foreach (var raw in fields)
        {
            // Null cells are written as empty fields.
            var field = raw ?? string.Empty;
            // Lone CR and LF both force quoting, so embedded line breaks of either style stay
            // within one record.
            if (field.IndexOfAny(new[] { '"', ',', '\n', '\r' }) >= 0) field = "\"" + field.Replace("\"", "\"\"") + "\"";
            yield return field;
        }
    }
}
