using PelteRa.Interop.Excel;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.ViewModels.ToolPanes.Traceability;

namespace PelteRa.ViewModels.Tests;

public sealed class TraceabilityExportTests
{
    // The analysed report saved as a workbook: the summary carries coverage both ways, the pair sheet marks the
    // covered and the uncovered source row, and the target row nothing traces to stands on the Orphans sheet.
    [Fact]
    public void ReportWorkbookHoldsSummaryPairSheetAndOrphans()
    {
        using var scratch = new ScratchProject();
        IStructuredDocument reqs = scratch.NewDocument("Reqs", ("R-1", "Brake"), ("R-2", "Steer"));
        IStructuredDocument tests = scratch.NewDocument("Tests", ("T-1", "Brake test"), ("T-2", "Horn test"));
        ScratchProject.Link(reqs, ScratchProject.Row(reqs, "R-1"), tests, ScratchProject.Row(tests, "T-1"));
        string path = Path.Combine(scratch.Folder, "trace.xlsx");

        TraceabilityReport report = TraceabilityAnalyzer.Analyze(new[] { reqs, tests });
        TraceabilityXlsxExport.Save(path, report);

        IReadOnlyList<ExcelSheet> sheets = ExcelWorkbookReader.ReadSheets(path);
        Assert.Equal(new[] { "Summary", "Reqs→Tests", "Orphans" }, sheets.Select(s => s.Name));
        Assert.Equal(new[] { "2", "1", "50%", "1" }, sheets[0].Rows[0].Skip(4));
        Assert.Equal("Backward: Tests ← Reqs", sheets[0].Rows[1][0]);
        Assert.Equal(new[] { "R-1", "Brake", "T-1", "Brake test", "Covered" }, sheets[1].Rows[0]);
        Assert.Equal(new[] { "R-2", "Steer", "—", "", "UNCOVERED" }, sheets[1].Rows[1]);
        Assert.Equal(new[] { "T-2", "Horn test" }, Assert.Single(sheets[2].Rows).Skip(1).Take(2));
    }
}
