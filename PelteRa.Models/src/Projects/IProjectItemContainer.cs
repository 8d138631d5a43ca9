/*
 * A project item that holds other items in an observable list and exposes its own full and
 * project-relative container paths and a document repository. It creates files by type or from a
 * structured-document template, creates folders, checks ancestry and whether a given item name is
 * present, and can refresh itself from the filesystem.
 */
using PelteRa.Models.Components.StructuredDocuments.Templates;
using System.ComponentModel;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Projects
{
    public interface IProjectItemContainer : IProjectItem, INotifyPropertyChanged, IDisposable
    {
        IObservableList<IProjectItem> Items { get; }

        string ContainerFullPath { get; }

        string ContainerProjectRelativePath { get; }


        IDocumentRepository DocumentRepository { get; }


        IFile CreateFile(string fileName, IFile.EFileType fileType);

        IFile CreateFileFromTemplate(string fileName, IStructuredDocumentTemplate template);

        IFolder CreateFolder(string folderName);


        bool IsDescendantOf(IProjectItemContainer container);

        bool ContainsItemNamed(string name);


        void RefreshFromFilesystem();
    }
}
