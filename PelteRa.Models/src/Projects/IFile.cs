/*
 * Declares a project file: its type, its extension, an optional document, whether a document can
 * be opened, and input and output streams requested for synchronous or asynchronous use. The
 * nested EFileType tells structured documents apart from every other file.
 */
using PelteRa.Models.Common.Documents;
using System.ComponentModel;

namespace PelteRa.Models.Projects
{
    public interface IFile : IProjectItem, INotifyPropertyChanged, IDisposable
    {
        IFile.EFileType FileType { get; }

        string Extension { get; }


        IDocument? Document { get; }

        bool IsDocumentOpenable { get; }


        Stream GetInputStream(bool asynchronous);

        Stream GetOutputStream(bool asynchronous);


        // NOTE: Internal method
        void DiscardDocument(IDocument document);

        public enum EFileType
        {
            StructuredDocument,
            Other
        }
    }
}
