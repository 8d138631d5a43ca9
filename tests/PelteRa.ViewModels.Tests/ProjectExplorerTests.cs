using System.Reflection;
using PelteRa.Assessment.Core;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.ViewModels.Services.Navigation;
using PelteRa.ViewModels.ToolPanes.Documents;

namespace PelteRa.ViewModels.Tests;

public sealed class ProjectExplorerTests
{
    /// <summary>Calls a static method of one of PelteRa.ViewModels' internal classes (the tests add nothing to it to see them).</summary>
    private static T Call<T>(string typeName, string method, params object?[] args) =>
        (T)typeof(DocumentLocationIndex).Assembly.GetType("PelteRa.ViewModels." + typeName, true)!.GetMethod(method, BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args)!;

    // The recent list as the workspace keeps it: the project opened last comes first, reopening one (in another
    // case) moves it up instead of repeating it, at most ten are kept, and a saved list loads back the same.
    [Fact]
    public void RecentProjectsKeepMostRecentFirstWithoutRepeatsCappedAtTen()
    {
        string folder = Directory.CreateTempSubdirectory("peltera-recent-").FullName, path = Path.Combine(folder, "RecentProjects.settings");
        const string store = "Services.JumpLists.Implementation.RecentProjectsStore";
        IReadOnlyList<string> recent = Call<IReadOnlyList<string>>(store, "Load", path);
        foreach (string project in Enumerable.Range(1, 11).Select(i => $"/p/{i}.ssproject").Append("/P/3.SSPROJECT"))
            recent = Call<IReadOnlyList<string>>(store, "Save", path, Call<IReadOnlyList<string>>(store, "Push", recent, project));

        Assert.Equal(new[] { "/P/3.SSPROJECT", "/p/11.ssproject", "/p/10.ssproject" }, recent.Take(3));
        Assert.Equal(10, recent.Count);
        Assert.DoesNotContain("/p/1.ssproject", recent);
        Assert.Equal(recent, Call<IReadOnlyList<string>>(store, "Load", path));
        Directory.Delete(folder, true);
    }

    // Duplicate: the copy gets the next free "name (n)" and a document id of its own while the source keeps its
    // id; a taken target is refused, and a file that is no structured document leaves no copy behind.
    [Fact]
    public void DuplicateGetsFreeNameAndNewIdAndFailedCopyLeavesNothing()
    {
        using var scratch = new ScratchProject();
        IStructuredDocument document = scratch.NewDocument("Spec", ("R-1", "x"));
        document.Save();
        string source = document.File.FullPath;
        string sourceId = StrDocXmlEditor.GetDocumentId(source)!;

        string copy = StrDocCopy.SuggestCopyPath(source, scratch.Folder);
        StrDocCopy.DuplicateFile(source, copy);

        Assert.Equal(Path.Combine(scratch.Folder, "Spec (2).strdoc"), copy);
        Assert.Equal(sourceId, StrDocXmlEditor.GetDocumentId(source));
        Assert.NotEqual(sourceId, StrDocXmlEditor.GetDocumentId(copy));
        Assert.Equal(Path.Combine(scratch.Folder, "Spec (3).strdoc"), StrDocCopy.SuggestCopyPath(source, scratch.Folder));
        Assert.Throws<IOException>(() => StrDocCopy.DuplicateFile(source, copy));
        string notes = Path.Combine(scratch.Folder, "notes.strdoc");
        File.WriteAllText(notes, "<Notes />");
        Assert.Throws<InvalidDataException>(() => StrDocCopy.DuplicateFile(notes, notes + ".copy"));
        Assert.False(File.Exists(notes + ".copy"));
    }

    // Exclude/restore: an excluded folder is excluded with what lies under it and is written to the sidecar the
    // CLI reads; restoring it brings it back and removes the sidecar; an edit made outside the app is read again.
    [Fact]
    public void ExcludedFolderCoversItsItemsAndRestoreBringsThemBack()
    {
        const string exclusions = "ToolPanes.Projects.ProjectExclusions";
        string root = Directory.CreateTempSubdirectory("peltera-exclude-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "Docs"));
        string key = Call<string>(exclusions, "KeyFor", root, Path.Combine(root, "Docs", "a.strdoc"));

        Call<object?>(exclusions, "SetExcluded", root, "Docs", true);
        Assert.True(Call<bool>(exclusions, "IsExcludedOrUnder", root, key));
        Assert.False(Call<bool>(exclusions, "IsExcluded", root, key));
        Assert.False(Call<bool>(exclusions, "IsExcludedOrUnder", root, "Docs2/b.strdoc"));
        Assert.Equal(new[] { "Docs" }, File.ReadAllLines(Path.Combine(root, ".ssexclude")));

        Call<object?>(exclusions, "SetExcluded", root, "Docs", false);
        Assert.False(Call<bool>(exclusions, "IsExcludedOrUnder", root, key));
        Assert.False(File.Exists(Path.Combine(root, ".ssexclude")));

        File.WriteAllText(Path.Combine(root, ".ssexclude"), "Docs/a.strdoc\n");
        Assert.True(Call<bool>(exclusions, "IsExcluded", root, key));
        Directory.Delete(root, true);
    }

    // Exclude: a sidecar that is being written by another program (locked) when first read is read again later, so
    // the next exclusion keeps the entries already in it instead of overwriting the file with the new one alone.
    [Fact]
    public void SidecarLockedAtFirstReadKeepsItsEntriesOnTheNextExclusion()
    {
        const string exclusions = "ToolPanes.Projects.ProjectExclusions";
        string root = Directory.CreateTempSubdirectory("peltera-exclude-").FullName, sidecar = Path.Combine(root, ".ssexclude");
        File.WriteAllText(sidecar, "a.md\nb.md\n");
        using (new FileStream(sidecar, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Call<bool>(exclusions, "IsExcluded", root, "a.md");

        Call<object?>(exclusions, "SetExcluded", root, "c.md", true);
        Assert.Equal(new[] { "a.md", "b.md", "c.md" }, File.ReadAllLines(sidecar));
        Directory.Delete(root, true);
    }
}
