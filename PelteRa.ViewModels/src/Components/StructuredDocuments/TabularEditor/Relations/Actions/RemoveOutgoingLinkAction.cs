using PelteRa.Models.Components.StructuredDocuments.Items;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations.Actions
{
    /// <summary>
    /// Models the removal of an outgoing link, with a number of support checks, thereby notifying the
    /// request when needed.
    /// </summary>
    internal class RemoveOutgoingLinkAction : IReleaseNotifiedUndoRedoAction
    {
        #region Parameters

        private readonly IStructuredDocumentItem m_sourceItem;
        private readonly IStructuredDocumentItemRelation m_itemRelation;

        #endregion

        /// <inheritdoc />
        public string Description => "Remove link";

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoveOutgoingLinkAction" /> class.
        /// </summary>
        /// <param name="sourceItem"> The source item to which the link is being removed. </param>
        /// <param name="itemRelation"> The model item relation to remove. </param>
        public RemoveOutgoingLinkAction(
            IStructuredDocumentItem sourceItem,
            IStructuredDocumentItemRelation itemRelation)
        {
            m_sourceItem = sourceItem;
            m_itemRelation = itemRelation;
        }

        /// <inheritdoc />
        public void Do()
        {
            // Undo adds the same relation instance back, so it must not be disposed while the
            // action is undoable.
            m_sourceItem.RemoveOutgoingRelation(m_itemRelation);
        }

        /// <inheritdoc />
        public void Undo()
        {
            m_sourceItem.AddOutgoingRelation(m_itemRelation);
        }

        /// <inheritdoc />
        public void OnReleased(bool done)
        {
            // The removed link is disposed only when the action is released in the done state.
            if (done)
                m_itemRelation.Dispose();
        }
    }
}
