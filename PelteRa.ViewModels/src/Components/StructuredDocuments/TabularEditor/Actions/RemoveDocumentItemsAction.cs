/*
 * Removes several items from one container as one undoable action. The container is taken from the
 * first item, so the list must not be empty, and every item is assumed to share that parent.
 * Records are sorted by index. Do removes them from highest to lowest, and Undo reinserts them
 * from lowest to highest. Example: with indices 2 and 5, Do removes 5 then 2, and Undo inserts at
 * 2 then at 5. Items are disposed only on release in the done state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions
{
    internal class RemoveDocumentItemsAction : IReleaseNotifiedUndoRedoAction
    {
        /// <summary>
        /// The singular or plural text depends on how many items were recorded.
        /// </summary>
        public string Description => (m_removals.Count == 1) ? "Remove document item" : "Remove document items";

        public RemoveDocumentItemsAction(IReadOnlyList<StructuredDocumentItemVM> items)
        {
            m_container = items[0].Parent;
            m_removals = items.Select(item => (item, index: item.Index)).OrderBy(r => r.index).ToList();
        }

        public void OnReleased(bool done)
        {
            if(done)
            {
                foreach((var item, _) in m_removals)
                    item.Dispose();
            }
        }

        public void Do()
        {
            for(int i = m_removals.Count - 1; i >= 0; --i)
                m_container.DoRemoveItem(m_removals[i].item);
        }

        public void Undo()
        {
            foreach((var item, int index) in m_removals)
                m_container.DoInsertItem(item, index);
        }

        private readonly StructuredDocumentItemContainerVM m_container;
        private readonly List<(StructuredDocumentItemVM item, int index)> m_removals;
    }
}
