using PelteRa.Models.Common.Documents;

namespace PelteRa.Models.Components.StructuredDocuments
{
    /// <summary>
    /// Document made of nested items, configured by a structured document configuration.
    /// </summary>
    public interface IStructuredDocument : IDocument<IStructuredDocumentConfig>, IStructuredDocumentItemContainer
    {
        /// <summary>
        /// Narrows Configuration to the structured configuration type.
        /// </summary>
        new IStructuredDocumentConfig Configuration { get; }

        /// <summary>
        /// Save the own rendered file without header and copy to <c>File</c> location. 
        /// <br></br>
        /// <br></br>
        /// The new file will not replace current active document but instead become a orphaned file.
        /// So, after executing this operation, this document object still reference to the old
        /// file and that should be considered particularly.
        /// <br></br>
        /// <br></br>
        /// <i>Orphaned file: File without document representation in the IDE and not part of the <tt>IDocumentRepository</tt>.</i>
        /// <br></br>
        /// <i><tt>IFile.Document</tt> will return <c>null</c> until built-in.</i>
        /// </summary>
        void SaveAsTemplate(string path, string name, string description);
    }
}
