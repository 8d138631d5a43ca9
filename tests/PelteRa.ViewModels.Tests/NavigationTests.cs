using PelteRa.Models.Common.Navigation;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.ViewModels.Services.Navigation;

namespace PelteRa.ViewModels.Tests;

public sealed class NavigationTests
{
    // The project recorded as holding a document is found from a deep link to one of its rows; a document that
    // has left the project, and a project file that is gone, are not found.
    [Fact]
    public void DeepLinkDocumentIsFoundInTheProjectRecordedForIt()
    {
        using var scratch = new ScratchProject();
        IStructuredDocument kept = scratch.NewDocument("Kept", ("R-1", "x")), moved = scratch.NewDocument("Moved");
        var index = new DocumentLocationIndex(Path.Combine(scratch.Folder, "index", "DocumentIndex.json"));
        string projectPath = scratch.Project.FullPath;
        index.Record(projectPath, "P", new[] { (kept.UniqueId, kept.File.FullPath), (moved.UniqueId, moved.File.FullPath) });
        index.Record(projectPath, "P", new[] { (kept.UniqueId, kept.File.FullPath) });

        Assert.True(PelteRaDeepLink.TryParse(PelteRaDeepLink.ForItem(kept.UniqueId, kept.Items[0].UniqueId, "P"), out PelteRaDeepLink? link));
        Assert.Equal(new DocumentLocationIndex.Location(projectPath, "P", kept.File.FullPath), index.Find(link.DocumentId));
        Assert.Null(index.Find(moved.UniqueId));
        File.Move(projectPath, projectPath + ".old");
        Assert.Null(index.Find(kept.UniqueId));
    }
}
