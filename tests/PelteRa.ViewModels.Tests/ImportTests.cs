using System.Text;
using PelteRa.Interop.Excel;
using PelteRa.ViewModels.Dialogs.Import;
using PelteRa.ViewModels.Services.Intelligence;

namespace PelteRa.ViewModels.Tests;

public sealed class ImportTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-import-").FullName;

    public void Dispose() => Directory.Delete(m_dir, true);

    // A CSV file read as the import dialog reads it (detected encoding, that encoding by name, detected
    // delimiter): Windows-1252 bytes come back as their letters, a quoted delimiter stays in its cell, the blank
    // line is dropped and the short row is padded to the widest.
    [Fact]
    public void CsvFileReadsIntoTheSheetTheImporterShows()
    {
        string path = Path.Combine(m_dir, "items.csv");
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes("ID;Text;Note\r\n1;\"Caf\u00e9;bar\"\r\n\r\n2;x;y\r\n"));

        string encoding = CsvTabularSource.DetectEncoding(path);
        ExcelSheet sheet = CsvTabularSource.ReadSheet("items.csv", CsvTabularSource.ReadText(path, CsvTabularSource.EncodingFor(encoding)));

        Assert.Equal("Windows-1252", encoding);
        Assert.Equal(new[] { "ID", "Text", "Note" }, sheet.Headers);
        Assert.Equal(new[] { "1", "Caf\u00e9;bar", "" }, sheet.Rows[0]);
        Assert.Equal(EExcelCellKind.Empty, sheet.RowCells[0][2].Kind);
        Assert.Equal(new[] { "2", "x", "y" }, sheet.Rows[1]);
        Assert.Throws<ExcelImportException>(() => CsvTabularSource.ReadSheet("blank.csv", " \r\n\r\n"));
    }

    // The part that runs without a UI thread: an SBOM is recognised by its name alone, or by its content when
    // the name says nothing; other JSON is not; and the parse splits out its components.
    [Fact]
    public void SbomFilesAreRecognisedAndSplitIntoComponents()
    {
        byte[] sbom = Encoding.UTF8.GetBytes("{\"bomFormat\":\"CycloneDX\",\"specVersion\":\"1.5\",\"components\":[{\"type\":\"library\",\"name\":\"zlib\",\"version\":\"1.3\"},{\"type\":\"library\",\"name\":\"curl\",\"version\":\"8.0\"}]}");
        File.WriteAllBytes(Path.Combine(m_dir, "deps.json"), sbom);
        File.WriteAllText(Path.Combine(m_dir, "settings.json"), "{\"a\":1}");

        Assert.True(SbomStrDocCodec.IsSbomFile(Path.Combine(m_dir, "app.cdx.json")));
        Assert.True(SbomStrDocCodec.IsSbomFile(Path.Combine(m_dir, "deps.json")));
        Assert.False(SbomStrDocCodec.IsSbomFile(Path.Combine(m_dir, "settings.json")));
        Assert.False(SbomStrDocCodec.IsSbomFile(Path.Combine(m_dir, "sbom.txt")));
        Assert.Equal(new[] { "zlib", "curl" }, SbomStrDocCodec.Parse(sbom).Components.Select(c => c.Name));
    }
}
