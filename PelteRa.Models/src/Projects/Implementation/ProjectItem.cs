/*
 * Base for items in a project tree that mirrors folders and files on disk. Setting Container
 * rejects a name clash, lets the subclass move the item on disk, detaches it from the old
 * container's Items and change events, attaches it to the new one, and then raises notifications
 * for the container and both paths. Path helpers combine a container's paths with a relative name.
 * The move and rename helpers touch the disk only when both containers are set and the paths
 * differ. When a container's full path changes, this is passed on as path notifications and a
 * subclass hook.
 */
using System;
using System.ComponentModel;
using System.IO;
using PelteRa.Models.Issues;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;

namespace PelteRa.Models.Projects.Implementation;

internal abstract class ProjectItem : ObservableDisposableObject, IProjectItem
{
    private IProjectItemContainer m_container;
    public abstract string Name { get; set; }
    public abstract string FullPath { get; }
    public abstract string ProjectRelativePath { get; }

    public IProjectItemContainer Container {
        get => m_container ;
        set {
            // Setting the same container again, including null to null, does nothing: nothing
            // moves and no events are raised.
            if (m_container == value) {
                return;
            }

            //
            // Prüfen, ob das Element im Ziel-Container existiert, Fehler, sonst
            //

            if (m_container != null && value != null && value.ContainsItemNamed(Name)) {
                // This is reached only when moving between two containers; the first attach from
                // null and a detach to null skip the name check.
                throw new InvalidOperationException($"'{Name}' already exists in '{value.ContainerProjectRelativePath}'.");
            }

            //
            // Zieldatei/Verzeichnis physikalisch anlegen, sonst
            //

            RelocateInFilesystem(m_container, value);

            //
            // Logische Umsortierung
            //

            IProjectItemContainer oldParent = m_container;
            // The disk move runs before the logical re-parenting, so if it throws, the item stays
            // in the old container's Items and keeps its subscription.
            if (oldParent != null) {
                oldParent.Items.Remove(this);
                oldParent.PropertyChanged -= OnContainerPropertyChangedEvent;
            }

            m_container = value;

            if (m_container != null) {
                m_container.Items.Add(this);
                // The subscription lets the item pass on path changes when the container itself is
                // moved or renamed.
                m_container!.PropertyChanged += OnContainerPropertyChangedEvent;
            }

            //
            // Events abfeuern
            //

            OnContainerChanged(oldParent, m_container);
            // Notifications are raised only after m_container holds the new value, so handlers
            // read the updated paths.
            OnPropertyChanged(nameof(Container));
            OnPropertyChanged(nameof(FullPath));
            OnPropertyChanged(nameof(ProjectRelativePath));
            OnContainerFullPathChangedEvent();
        }
    }

    /// <summary>
    /// Subclasses fill this; it is cleared on dispose.
    /// </summary>
    protected readonly ObservableCollection<IIssueInfo> m_issues = new ();
    public IObservableReadOnlyCollection<IIssueInfo> Issues => m_issues;

    protected override string TraceInfo => $"ProjectRelativePath: {ProjectRelativePath}, {base.TraceInfo}";

    private protected ProjectItem()
    {
    }

    private protected virtual void OnContainerChanged(IProjectItemContainer oldContainer, IProjectItemContainer newContainer) { }
    /// <summary>
    /// Called with the old and new container before either Items list changes; either argument may
    /// be null.
    /// </summary>
    private protected virtual void RelocateInFilesystem(IProjectItemContainer oldContainer, IProjectItemContainer newContainer) { }

    private protected static string CalculateFullPath(IProjectItemContainer container, string relativeName)
    {
        return Path.Combine(container.ContainerFullPath, relativeName);
    }

    private protected string CalculateFullPath(string relativeName)
    {
        // With no container, the relative name itself is used as the full path.
        if (m_container != null) {
            return CalculateFullPath(m_container, relativeName);
        }
        return relativeName;
    }

    private protected static string CalculateProjectRelativePath(IProjectItemContainer container, string relativeName)
    {
        // Backslashes become '/', so 'src\a.txt' turns into 'src/a.txt' regardless of platform
        // separator.
        return Path.Combine(container.ContainerProjectRelativePath, relativeName).Replace('\\', '/');
    }

    private protected string CalculateProjectRelativePath(string relativeName)
    {
        if (m_container != null) {
            return CalculateProjectRelativePath(m_container, relativeName);
        }
        return Name;
    }


    private protected static void RenameFile(IProjectItemContainer container, string oldFileName, string newFileName)
    {
        MoveFile(container, oldFileName, container, newFileName);
    }

    /// <summary>
    /// A null on either side means an attach or detach, so nothing moves on disk.
    /// </summary>
    private protected static void MoveFile(IProjectItemContainer oldContainer, IProjectItemContainer newContainer, string fileName)
    {
        if (oldContainer == null || newContainer == null) {
            return;
        }
        MoveFile(oldContainer, fileName, newContainer, fileName);
    }

    private protected static void RenameDirectory(IProjectItemContainer container, string oldDirName, string newDirName)
    {
        MoveDirectory(container, oldDirName, container, newDirName);
    }

    private protected static void MoveDirectory(IProjectItemContainer oldContainer, IProjectItemContainer newContainer, string dirName)
    {
        if (oldContainer == null || newContainer == null) {
            return;
        }
        MoveDirectory(oldContainer, dirName, newContainer, dirName);
    }

    private static void MoveFile(IProjectItemContainer oldContainer, string oldFileName, IProjectItemContainer newContainer, string newFileName)
    {
        string oldFilePath = CalculateFullPath(oldContainer, oldFileName);
        string newFilePath = CalculateFullPath(newContainer, newFileName);
        // Equal paths skip the move, so a rename to the same name does nothing; File.Move throws
        // if the target already exists.
        if (oldFilePath != newFilePath) {
            System.IO.File.Move(oldFilePath, newFilePath);
        }
    }

    private static void MoveDirectory(IProjectItemContainer oldContainer, string oldDirName, IProjectItemContainer newContainer, string newDirName)
    {
        string oldDirPath = CalculateFullPath(oldContainer, oldDirName);
        string newDirPath = CalculateFullPath(newContainer, newDirName);
        // Same rule for directories: the move happens only when the two full paths differ.
        if (oldDirPath != newDirPath) {
            Directory.Move(oldDirPath, newDirPath);
        }
    }

    private void OnContainerPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
    {
        // Only ContainerFullPath changes are passed on, because both path properties of the item
        // are derived from the container's paths.
        if (e.PropertyName == nameof(IProjectItemContainer.ContainerFullPath)) {
            OnPropertyChanged(nameof(FullPath));
            OnPropertyChanged(nameof(ProjectRelativePath));
            OnContainerFullPathChangedEvent();
        }
    }

    private protected virtual void OnContainerFullPathChangedEvent() { }

    protected override void Dispose(bool disposing)
    {
        // The event handler is removed on both the dispose and finalize paths; the issues list is
        // cleared only when disposing.
        if (m_container != null) {
            m_container.PropertyChanged -= OnContainerPropertyChangedEvent;
        }

        if (disposing) {
            m_issues.Clear();
        }
        base.Dispose(disposing);
    }
}
