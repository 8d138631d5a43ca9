using System.Diagnostics;

namespace PelteRa.Models.Common.Identification
{
    /// <summary>
    /// Iterates through the object identification components of a <see cref="PathId"/>.
    /// </summary>
    [DebuggerDisplay("CurrentComponent = {CurrentComponent}")]
    public class PathIdTraverser
    {
        private readonly PathId m_id;

        /// <summary>
        /// This starts at 0, so CurrentComponent is the first path component right after
        /// construction.
        /// </summary>
        private int m_currentIndex;

        /// <summary>
        /// Object identifier of the current object in the path.
        /// </summary>
        public ReferenceId? CurrentComponent =>
            IsFinished ? null : m_id.Components[m_currentIndex];

        /// <summary>
        /// Flag that indicates whether the traversal have come to an end.
        /// </summary>
        public bool IsFinished => m_currentIndex >= m_id.Components.Count;

        /// <summary>
        /// Initiates the traversal of the specified object path.
        /// </summary>
        /// <param name="id">The object path that shall be traversed.</param>
        public PathIdTraverser(PathId id)
        {
            m_id = id;
        }

        /// <summary>
        /// Moves the traverser to the next object within the path.
        /// </summary>
        /// <returns><c>true</c> if the traversal is finished; <c>false</c> otherwise.</returns>
        public bool MoveNext()
        {
            if (!IsFinished)
            {
                m_currentIndex++;
            }

            return IsFinished;
        }
    }
}
