/*
 * Drives projects on disk through the global project manager: creating and reopening them, copying
 * a document file, building documents from templates, and renaming and moving files and folders,
 * then checks that model and disk agree. Each test instance gets a fresh temp directory, and every
 * create and reopen call in a test uses the same Demo project path inside it. Passing true creates
 * the project and false reopens it; Dispose deletes the directory.
 */
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Templates;
using PelteRa.Models.Components.StructuredDocuments.Templates.Implementation;
using PelteRa.Models.Projects;
using PelteRa.Models.Services.Projects;
using Utilities.DotNet.Services;

namespace PelteRa.Models.Tests;

/// <summary>
/// Projects on disk, reached as the program reaches them: through the global project manager.
/// </summary>
public sealed class ProjectTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-project-").FullName;

    private string ProjectPath => Path.Combine(m_dir, "Demo" + IProject.FILE_EXTENSION);

    private static IProject NewProject(string path, bool create) =>
        ServiceProvider.GetGlobalService<IProjectManager>().NewProject(path, create)!;

    public void Dispose() => Directory.Delete(m_dir, true);

    // Folders and files created in a project come back when it is opened again.
    [Fact]
    public void CreatedProjectOpensAgainWithItsFoldersAndFiles()
    {
        using (IProject project = NewProject(ProjectPath, true))
        {
            IFolder folder = project.CreateFolder("Specs");
            // Only the document is saved explicitly; the folder must come back from the disk on
            // reopening.
            folder.CreateFile("Reqs", IFile.EFileType.StructuredDocument).Document!.Save();
        }

        using IProject reopened = NewProject(ProjectPath, false);
        IFolder specs = Assert.Single(reopened.Items.OfType<IFolder>());
        Assert.Equal("Specs", specs.Name);
        IFile file = Assert.Single(specs.Items.OfType<IFile>());
        // The file name carries the .strdoc extension the project gave it.
        Assert.Equal("Reqs.strdoc", file.Name);
        Assert.True(file.IsDocumentOpenable);
        Assert.IsAssignableFrom<IStructuredDocument>(file.Document);
    }

    // A copied document file shares its id with the original; discarding and reloading it keeps
    // the duplicate-id error, so it stays unopenable.
    [Fact]
    public void DuplicateIdStaysReportedAfterDiscard()
    {
        using (IProject project = NewProject(ProjectPath, true))
            project.CreateFile("A", IFile.EFileType.StructuredDocument).Document!.Save();
        // The copy is made on disk outside the project, so it holds the same bytes, and the same
        // document id, as A.
        System.IO.File.Copy(Path.Combine(m_dir, "A.strdoc"), Path.Combine(m_dir, "B.strdoc"));

        using IProject reopened = NewProject(ProjectPath, false);
        IFile copy = reopened.Items.OfType<IFile>().Single(f => f.Name == "B.strdoc");
        Assert.False(copy.IsDocumentOpenable);
        // Discarding makes the document load again, and the reload finds the same clash.
        copy.DiscardDocument(copy.Document);

        Assert.False(copy.IsDocumentOpenable);
    }

    // Built-in and saved templates give documents with their configuration and rows.
    [Fact]
    public void DocumentCreatedFromSavedTemplateCarriesItsConfiguration()
    {
        using IProject project = NewProject(ProjectPath, true);
        var resolver = ServiceProvider.GetGlobalService<IStructuredDocumentTemplateResolver>();
        // The resolver gives the templates for this project; the first built-in one is the
        // starting point.
        IStructuredDocumentTemplate builtIn = resolver.ResolveTemplates(project).First(t => t.Origin == EStructuredDocumentTemplateOrigin.BuiltIn);

        var blank = (IStructuredDocument)project.CreateFile("Blank", IFile.EFileType.StructuredDocument).Document!;
        var source = (IStructuredDocument)project.CreateFileFromTemplate("Source", builtIn).Document!;
        // Names lists each item type followed by its attributes, so a document from the built-in
        // template must have the same layout as a blank one.
        Assert.Equal(Names(blank), Names(source));

        // The source gains a Hazard type and a bold level-2 style before it is saved as a template
        // in the project's template folder, where the resolver then finds it with Project origin.
        source.Configuration.AddItemType(source.Configuration.CreateItemType("Hazard", "Hazard rows"));
        source.Configuration.GetOrCreateLevelStyle(2).Bold = true;
        source.SaveAsTemplate(Path.Combine(StructuredDocumentTemplateResolver.ProjectTemplatesFolder(project), "Safety.strdoctemplate"), "Safety", "Hazards");

        IStructuredDocumentTemplate saved = resolver.ResolveTemplates(project).Single(t => t.Name == "Safety");
        Assert.Equal(EStructuredDocumentTemplateOrigin.Project, saved.Origin);
        var copy = (IStructuredDocument)project.CreateFileFromTemplate("Copy", saved).Document!;

        Assert.Equal(Names(source), Names(copy));
        Assert.True(copy.Configuration.GetLevelStyle(2)!.Bold);
        Assert.Equal(source.Items.Count, copy.Items.Count);
        // Rows are copied from the template, but with new unique ids.
        Assert.NotEqual(source.Items[0].UniqueId, copy.Items[0].UniqueId);
    }

    // Renaming and moving change the disk too; an entry the scan excludes is not listed.
    [Fact]
    public void RenamedAndMovedItemsFollowOnDiskAndExcludedItemLeavesListing()
    {
        using (IProject project = NewProject(ProjectPath, true))
        {
            IFolder a = project.CreateFolder("A");
            IFolder b = project.CreateFolder("B");
            IFile file = a.CreateFile("Req", IFile.EFileType.StructuredDocument);

            // Rename, move into B, then rename B: the file's full path must follow every change,
            // and the file must exist there on disk.
            file.Name = "Renamed.strdoc";
            file.Container = b;
            b.Name = "B2";

            Assert.Empty(a.Items);
            Assert.Equal(Path.Combine(m_dir, "B2", "Renamed.strdoc"), file.FullPath);
            Assert.True(System.IO.File.Exists(file.FullPath));

            // A second item of the same name cannot move in beside it.
            IFile clash = a.CreateFile("Renamed", IFile.EFileType.StructuredDocument);
            // The move throws, and the file stays in A.
            Assert.Throws<InvalidOperationException>(() => clash.Container = b);
            Assert.Same(a, clash.Container);

            // The name now starts with a dot; the reopened listing leaves it out, so A shows
            // empty.
            clash.Name = ".Renamed.strdoc";
        }

        using IProject reopened = NewProject(ProjectPath, false);
        // Order() sorts the names, so the check does not depend on listing order.
        Assert.Equal(new[] { "A", "B2" }, reopened.Items.Select(i => i.Name).Order());
        Assert.Empty(reopened.Items.OfType<IFolder>().Single(f => f.Name == "A").Items);
    }

    // A rename the disk refuses (an entry made outside the project holds the name) leaves
    // folder, file and project under their old names.
    [Fact]
    public void RenameRefusedOnDiskKeepsTheOldName()
    {
        using IProject project = NewProject(ProjectPath, true);
        IFolder folder = project.CreateFolder("A");
        IFile file = project.CreateFile("Req", IFile.EFileType.StructuredDocument);
        // Entries made directly on disk hold the names the folder, the file and the project are
        // then renamed to.
        Directory.CreateDirectory(Path.Combine(m_dir, "Taken"));
        System.IO.File.WriteAllText(Path.Combine(m_dir, "Other.strdoc"), "");
        System.IO.File.WriteAllText(Path.Combine(m_dir, "Other" + IProject.FILE_EXTENSION), "");

        // Each refused rename throws an IOException or a subtype of it.
        Assert.ThrowsAny<IOException>(() => folder.Name = "Taken");
        Assert.ThrowsAny<IOException>(() => file.Name = "Other.strdoc");
        Assert.ThrowsAny<IOException>(() => project.Name = "Other");

        // After the refusals, names and full paths are unchanged.
        Assert.Equal(("A", Path.Combine(m_dir, "A")), (folder.Name, folder.FullPath));
        Assert.Equal(("Req.strdoc", Path.Combine(m_dir, "Req.strdoc")), (file.Name, file.FullPath));
        Assert.Equal(("Demo", ProjectPath), (project.Name, project.FullPath));
    }

    /// <summary>
    /// Each item type's name comes first, then one "Type.Attribute" entry per attribute, in
    /// configuration order.
    /// </summary>
    private static string[] Names(IStructuredDocument document) =>
        document.Configuration.ItemTypes
            .SelectMany(t => t.AttributeDefinitions.Select(d => t.Name + "." + d.Name).Prepend(t.Name))
            .ToArray();
}
