/*
 * Project item that is itself a directory holding child items. Its paths come from its directory
 * name combined with its parent's paths. A change to the name or to the parent's path is raised as
 * ContainerFullPath and ContainerProjectRelativePath changes, which children watch to update their
 * own paths. Children are created through File and Folder factories that receive this container.
 * Loading and refreshing list the directory, skip entries ProjectScanFilter rejects and files with
 * the project extension, and handle folders before files. Disposing disposes every child and then
 * the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using PelteRa.Models.Common;
using PelteRa.Models.Components.StructuredDocuments.Templates;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Projects.Implementation;

internal abstract class ProjectItemContainer : ProjectItem, IProjectItemContainer
{
    /// <summary>
    /// Uses the inherited helper, so with no parent the full path is just the directory name.
    /// </summary>
    public string ContainerFullPath => CalculateFullPath(DirectoryName);
    public string ContainerProjectRelativePath => CalculateProjectRelativePath(DirectoryName);

    public IObservableList<IProjectItem> Items { get; } = new ObservableList<IProjectItem>();

    public abstract IDocumentRepository DocumentRepository { get; }

    public IFile CreateFile(string fileName, IFile.EFileType fileType)
    {
        return File.CreateNew(fileName, fileType, this);
    }

    public IFile CreateFileFromTemplate(string fileName, IStructuredDocumentTemplate template)
    {
        return File.CreateFromTemplate(fileName, template, this);
    }

    public IFolder CreateFolder(string folderName)
    {
        return Folder.New(folderName, this, true);
    }

    public bool IsDescendantOf(IProjectItemContainer container)
    {
        // A container counts as its own descendant; otherwise the check walks up the Container
        // chain and is false once the root is passed.
        if (ReferenceEquals(container, this)) {
            return true;
        }

        return Container?.IsDescendantOf(container) ?? false;
    }

    public bool ContainsItemNamed(string name)
    {
        // Names are matched case-insensitively over known items, then on disk for untracked
        // entries, so 'Readme.md' clashes with an existing 'README.md'.
        if (Items.Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))) {
            return true;
        }

        string itemPath = Path.Combine(ContainerFullPath, name);
        return (System.IO.File.Exists(itemPath) || Directory.Exists(itemPath));
    }

    private string m_directoryName;
    private protected string DirectoryName {
        get => m_directoryName;
        set {
            // Ordinal comparison, so a rename that changes only letter case still counts as a
            // change and raises notifications.
            if (string.Equals(m_directoryName, value, StringComparison.Ordinal)) {
                return;
            }

            m_directoryName = value;
            OnPropertyChanged(nameof(ContainerFullPath));
            OnPropertyChanged(nameof(ContainerProjectRelativePath));
            OnPropertyChanged(nameof(DirectoryName));
        }
    }

    private protected ProjectItemContainer(string dirName)
    {
        // Set through the property so the path notifications fire from the start.
        DirectoryName = dirName;
    }

    private protected void LoadFromFilesystem(string dirFullPath)
    {
        //
        // Das DirectoryInfo-Objekt aufbauen
        //

        var dirInfo = new DirectoryInfo(dirFullPath);

        //
        // Alle Ordner laden
        //

        foreach (DirectoryInfo d in dirInfo.EnumerateDirectories()) {
            if (ProjectScanFilter.ShouldSkip(d.Name, d.Attributes)) {
                continue;
            }

            Folder.New(d.Name, this, false);
            // Progress is counted once for each folder or file that is loaded.
            ProjectLoadProgress.Item();
        }

        //
        // Alle Dateien laden
        //

        foreach (FileInfo f in dirInfo.EnumerateFiles()) {
            // Files with the project file extension are never loaded as items.
            if (ProjectScanFilter.ShouldSkip(f.Name, f.Attributes) || (Path.GetExtension(f.Name) == IProject.FILE_EXTENSION)) {
                continue;
            }

            File.LoadFrom(f.Name, this);
            ProjectLoadProgress.Item();
        }
    }

    /// <summary>
    /// Re-reads this container's directory from the filesystem and syncs <see cref="Items"/>,
    /// filtered through <see cref="ProjectScanFilter"/>: new qualifying entries are added, and
    /// nested containers are refreshed recursively. Existing items are matched by name
    /// (case-insensitively) and kept in place.
    /// </summary>
    public void RefreshFromFilesystem()
    {
        string dirFullPath = ContainerFullPath;
        // If the directory is missing, the refresh stops and Items is left unchanged.
        if (!Directory.Exists(dirFullPath)) {
            return;
        }

        // Snapshot of current names, case-insensitive to match ContainsItemNamed; if two items
        // share a name, the last one wins.
        var existing = new Dictionary<string, IProjectItem>(StringComparer.OrdinalIgnoreCase);
        foreach (IProjectItem item in Items) {
            existing[item.Name] = item;
        }

        var dirInfo = new DirectoryInfo(dirFullPath);

        //
        // Alle Ordner (qualifizierend) laden/aktualisieren
        //

        foreach (DirectoryInfo d in dirInfo.EnumerateDirectories()) {
            if (ProjectScanFilter.ShouldSkip(d.Name, d.Attributes)) {
                continue;
            }

            // Known folders are refreshed recursively rather than recreated; a known name that is
            // not a container is left alone.
            if (existing.TryGetValue(d.Name, out IProjectItem found)) {
                if (found is IProjectItemContainer container) {
                    container.RefreshFromFilesystem();
                }
            } else {
                Folder.New(d.Name, this, false);
            }
        }

        //
        // Alle Dateien (qualifizierend) laden/aktualisieren
        //

        foreach (FileInfo f in dirInfo.EnumerateFiles()) {
            if (ProjectScanFilter.ShouldSkip(f.Name, f.Attributes) || (Path.GetExtension(f.Name) == IProject.FILE_EXTENSION)) {
                continue;
            }

            // Files are only added here; items whose files have gone from disk are not removed.
            if (!existing.ContainsKey(f.Name)) {
                File.LoadFrom(f.Name, this);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) {
            // Children are disposed before the list itself, so each child unsubscribes from this
            // container's events.
            Items.DisposeAll();
            ((IDisposable)Items).Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// When the parent's path changes, this container's own paths change too, so it raises them
    /// again for its children.
    /// </summary>
    private protected override void OnContainerFullPathChangedEvent()
    {
        OnPropertyChanged(nameof(ContainerFullPath));
        OnPropertyChanged(nameof(ContainerProjectRelativePath));
    }
}
