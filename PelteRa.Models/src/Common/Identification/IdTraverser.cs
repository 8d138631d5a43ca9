/*
 * Steps through an Id's components in order, starting from the first. The index only moves
 * forward; once it passes the last component, the traverser reports finished and has no current
 * component.
 */
using System.Diagnostics;

namespace PelteRa.Models.Common.Identification
{
    [DebuggerDisplay("CurrentComponent = {CurrentComponent}")]
    public class IdTraverser
    {
        private readonly Id m_id;

        private int m_currentIndex = 0;

        public string CurrentComponent => !IsFinished ? m_id.Components[m_currentIndex] : null;

        public bool IsFinished => m_currentIndex >= m_id.Components.Count;

        public IdTraverser(Id id)
        {
            m_id = id;
        }

        public bool MoveNext()
        {
            if (!IsFinished)
            {
                m_currentIndex++;
            }

            // Returns true when traversal is finished, not when a move succeeded. For example,
            // with two components the first call returns false and the second returns true.
            return IsFinished;
        }
    }
}
