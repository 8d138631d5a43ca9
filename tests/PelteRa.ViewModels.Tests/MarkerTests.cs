using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Services.Documents;

namespace PelteRa.ViewModels.Tests;

public sealed class MarkerTests
{
    // The TODO pane's scan of an open document and the explorer's scan of the saved file find the same markers:
    // a lone placeholder, tags in rich text with their severity, located by ReqID and field; plain words are no marker.
    [Fact]
    public void OpenDocumentAndSavedFileShowTheSameMarkers()
    {
        using var scratch = new ScratchProject();
        IStructuredDocument document = scratch.NewDocument("Spec", ("R-1", "ERROR: limit unknown, [TODO] ask"), ("TBD", "todo list is done"));
        document.Save();

        IReadOnlyList<DocumentMarkerScanner.MarkerIssue> open = DocumentMarkerScanner.Scan(document);
        IReadOnlyList<DocumentMarkerScanner.MarkerIssue> saved = DocumentMarkerScanner.ScanStrDoc(document.File.FullPath);

        Assert.Equal(new[] { ("ERROR", EIssueSeverity.Error, "[R-1] Text"), ("TODO", EIssueSeverity.Info, "[R-1] Text"), ("TBD", EIssueSeverity.Info, "[TBD] ReqID") },
            open.Select(m => (m.Marker, m.Severity, m.Location)));
        Assert.Equal(open, saved);
    }
}
