/*
 * Inserts already created items into a container as a contiguous block, as an undoable action. Do
 * puts item i at insertionIndex + i; for example, three items at 2 land at 2, 3 and 4. Undo
 * removes them again from last to first. When the action is released in its undone state, the
 * items are no longer in the container, so they are disposed there.
 */
using System.Collections.Generic;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions
{
    internal class PasteDocumentItemsAction : IReleaseNotifiedUndoRedoAction
    {
        public string Description { get; }

        public PasteDocumentItemsAction(IReadOnlyList<StructuredDocumentItemVM> items, StructuredDocumentItemContainerVM container, int insertionIndex, string description)
        {
            m_items = items;
            m_container = container;
            m_insertionIndex = insertionIndex;
            Description = description;
        }

        public void OnReleased(bool done)
        {
            // Once released in its done state, the items stay in the container and are not
            // disposed.
            if(!done)
            {
                foreach(StructuredDocumentItemVM item in m_items)
                    item.Dispose();
            }
        }

        public void Do()
        {
            for(int i = 0; i < m_items.Count; ++i)
                m_container.DoInsertItem(m_items[i], m_insertionIndex + i);
        }

        public void Undo()
        {
            for(int i = m_items.Count - 1; i >= 0; --i)
                m_container.DoRemoveItem(m_items[i]);
        }

        private readonly IReadOnlyList<StructuredDocumentItemVM> m_items;
        private readonly StructuredDocumentItemContainerVM m_container;
        private readonly int m_insertionIndex;
    }
}
