/*
 * Stores PDF export options as indented JSON with enums written by name, in the file named by the
 * PELTERA_PDF_SETTINGS environment variable or else under the user's application data folder. Both
 * Load and Save normalize the options and swallow every exception, so a missing, unreadable or
 * malformed file yields the defaults and a failed write goes unnoticed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRa.Export.Pdf.StructuredDocuments;

public static class PdfExportSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Evaluated on each access, so a change to the environment variable takes effect on the next
    /// load or save.
    /// </summary>
    public static string SettingsFilePath =>
        Environment.GetEnvironmentVariable("PELTERA_PDF_SETTINGS")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelteRa",
            "PdfExportSettings.json");

    public static PdfExportOptions Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var options = JsonSerializer.Deserialize<PdfExportOptions>(File.ReadAllText(SettingsFilePath), JsonOptions);
                if (options is not null)
                {
                    return options.Normalized();
                }
            }
        }
        catch
        {
        }

        return PdfExportOptions.Default;
    }

    public static void Save(PdfExportOptions options)
    {
        try
        {
            var directory = Path.GetDirectoryName(SettingsFilePath);
            if (directory is not null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(options.Normalized(), JsonOptions));
        }
        catch
        {
        }
    }
}
