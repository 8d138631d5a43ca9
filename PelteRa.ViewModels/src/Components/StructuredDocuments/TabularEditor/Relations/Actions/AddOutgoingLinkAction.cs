using PelteRa.Models.Common.Documents;
using PelteRa.Models.Components.StructuredDocuments.Items;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations.Actions
{
    /// <summary>
    /// Models the addition of an outgoing link to <see cref="IStructuredDocumentItem" />, with a
    /// number of support checks, thereby notifying the request when needed.
    /// </summary>
    internal class AddOutgoingLinkAction : IReleaseNotifiedUndoRedoAction
    {
        #region Parameters

        private readonly IStructuredDocumentItem m_sourceItem;
        private readonly IStructuredDocumentItemRelation m_itemRelation;
        /// <summary>
        /// A null value means the document-level relation is neither added nor removed.
        /// </summary>
        private readonly IDocument m_sourceDocument; // May be null

        #endregion

        /// <inheritdoc />
        public string Description => "Add link";

        /// <summary>
        /// Initializes a new instance of the <see cref="AddOutgoingLinkAction" /> class.
        /// </summary>
        /// <param name="sourceItem"> The source item to which the link is being added. </param>
        /// <param name="itemRelation"> The model item relation to add. </param>
        public AddOutgoingLinkAction(
            IStructuredDocumentItem sourceItem,
            IStructuredDocumentItemRelation itemRelation,
            IDocument sourceDocument)
        {
            m_sourceItem = sourceItem;
            m_itemRelation = itemRelation;
            m_sourceDocument = sourceDocument;
        }

        /// <inheritdoc />
        public void Do()
        {
            // The document relation is added before the item relation, and Undo removes them in
            // reverse order. This keeps the item relation from existing without its document
            // relation.
            m_sourceDocument?.AddOutgoingDocumentsRelation(m_itemRelation.DocumentsRelation);
            m_sourceItem.AddOutgoingRelation(m_itemRelation);
        }

        /// <inheritdoc />
        public void Undo()
        {
            m_sourceItem.RemoveOutgoingRelation(m_itemRelation);
            m_sourceDocument?.RemoveOutgoingDocumentsRelation(m_itemRelation.DocumentsRelation);
        }

        /// <inheritdoc />
        public void OnReleased(bool done)
        {
            // When the action is released without having been done (undone and then discarded),
            // the link leaves the document for good and is disposed; the source item and the
            // document stay in use.
            if (!done)
            {
                m_itemRelation.Dispose();
            }
        }
    }
}
