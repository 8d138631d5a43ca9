/*
 * Removes a single item from its container as an undoable action. The parent and the index are
 * captured at construction, so the action must be built before the item is removed. Undo can then
 * reinsert it at the same position. The item is disposed only when the action is released in its
 * done state, meaning the removal is final.
 */
using System;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions
{
    internal class RemoveDocumentItemAction : IReleaseNotifiedUndoRedoAction
    {
        public string Description => "Remove document item";

        public RemoveDocumentItemAction(StructuredDocumentItemVM item)
        {
            m_item = item;
            m_container = item.Parent;
            m_insertionIndex = item.Index;
        }

        public void OnReleased(bool done)
        {
            if(done)
                m_item.Dispose();
        }

        public void Do()
        {
            m_container.DoRemoveItem(m_item);
        }

        public void Undo()
        {
            m_container.DoInsertItem(m_item, m_insertionIndex);
        }

        private readonly StructuredDocumentItemVM m_item;
        private readonly StructuredDocumentItemContainerVM m_container;
        private readonly int m_insertionIndex;
    }
}
