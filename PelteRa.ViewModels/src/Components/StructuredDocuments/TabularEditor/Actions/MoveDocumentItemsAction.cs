/*
 * Moves a set of items within one container as a single undoable block, keeping their original
 * relative order. The constructor records each item with its current index, drops items that are
 * not in the container, and sorts by index. targetIndex refers to positions before removal.
 * InsertionIndexAfterRemoval shifts it to a position after removal. Example: items at 1 and 3 with
 * target 5 give offset 2, so they are reinserted at 3 and 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions
{
    internal class MoveDocumentItemsAction : IUndoRedoAction
    {
        public string Description => "Move document items";

        public MoveDocumentItemsAction(IReadOnlyList<StructuredDocumentItemVM> items, StructuredDocumentItemContainerVM container, int targetIndex)
        {
            m_container = container;
            m_targetIndex = targetIndex;

            // Note: Sort ascending for easier removal processing
            m_moves = items.Select(item => (item, index: container.Items.IndexOf(item)))
                           .Where(move => move.index >= 0) // Remove wrong items
                           .OrderBy(move => move.index)
                           .ToList();
        }

        public void Do()
        {
            // Removing from the highest index down keeps the lower items' positions unchanged
            // during the loop.
            foreach((var item, _) in Enumerable.Reverse(m_moves))
                m_container.DoRemoveItem(item);

            int insertionIndex = InsertionIndexAfterRemoval(m_moves.Select(move => move.index), m_targetIndex);

            foreach((var item, _) in m_moves)
                m_container.DoInsertItem(item, insertionIndex++);
        }

        public void Undo()
        {
            // All moved items are taken out first, then reinserted in ascending order, so each
            // recorded index is valid when it is used.
            foreach((var item, _) in m_moves)
                m_container.DoRemoveItem(item);

            foreach((var item, int index) in m_moves)
                m_container.DoInsertItem(item, index);
        }

        public static int InsertionIndexAfterRemoval(IEnumerable<int> originalIndices, int targetIndex)
        {
            // Counts the moved items that sat before the target, because each of them shifts the
            // target one place left once removed.
            int offset = originalIndices.Count(index => index < targetIndex);
            return targetIndex - offset;
        }

        private readonly StructuredDocumentItemContainerVM m_container;
        private readonly int m_targetIndex;
        private readonly List<(StructuredDocumentItemVM item, int index)> m_moves;
    }
}
