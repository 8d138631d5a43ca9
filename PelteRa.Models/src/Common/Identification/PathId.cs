using System.Diagnostics;
using Utilities.DotNet.Collections;

namespace PelteRa.Models.Common.Identification
{
    /// <summary>
    /// A unique identification for model objects within an object hierarchy.
    /// </summary>
    [DebuggerDisplay("TextValue = {TextValue}")]
    public abstract class PathId
    {
        private const char COMPONENT_SEPARATOR_CHAR = '/';
        private static readonly string COMPONENT_SEPARATOR_STRING = COMPONENT_SEPARATOR_CHAR.ToString();

        private readonly ListEx<ReferenceId> m_components;

        /// <summary>
        /// Textual string representation of this <see cref="PathId"/>.
        /// </summary>
        public string TextValue => Join(m_components);

        /// <summary>
        /// Object identification components sequence.
        /// Contains the succession of object identifiers for all objects that form the path.
        /// E.g., in case of a <see cref="GlobalId"/>, the first object in the list identifies the root document
        /// and the last one the designated object itself.
        /// E.g., in case of a <see cref="LocalId"/>, the first object in the list is a direct child of
        /// the hierarchy root and the last one is the designated object itself.
        /// </summary>
        public IReadOnlyListEx<ReferenceId> Components => m_components;

        /// <inheritdoc />
        public override string ToString()
        {
            return TextValue;
        }

        /// <summary>
        /// Constructs an instance of this class from the specified textual representation.
        /// </summary>
        /// <param name="textValue">The textual representation of the identification path.</param>
        private protected PathId(string textValue)
        {
            m_components = Split(textValue);
        }

        /// <summary>
        /// Constructs an instance of this class from the specified components.
        /// </summary>
        /// <param name="components">The object identification components that shall comprise the created instance.</param>
        private protected PathId(IEnumerable<ReferenceId> components)
        {
            m_components = components.ToListEx();
        }

        /// <summary>
        /// Each segment is parsed without an expected type, so a segment with no "Type:" prefix
        /// gets the "*" type and matches any type on comparison.
        /// </summary>
        private static ListEx<ReferenceId> Split(string input)
        {
            // An empty string still yields one empty segment, which Guid.Parse rejects with a
            // FormatException.
            return input.Split(COMPONENT_SEPARATOR_CHAR).Select(c => ReferenceId.Parse(c)).ToListEx();
        }

        private static string Join(IEnumerable<ReferenceId> components)
        {
            // Components of type "*" print as the bare GUID, so text from Split followed by Join
            // round-trips to the same form.
            return string.Join(COMPONENT_SEPARATOR_STRING, components.Select(c => c.ToString()));
        }

        /// <summary>
        /// Builds an object identification path based upon the specified identifiable object.
        /// </summary>
        /// <param name="identifiable">The object for which the identification path shall be created.</param>
        /// <param name="includeRoot">Specifies whether the root context shall be included within the path.</param>
        /// <exception cref="InvalidOperationException">
        /// <para>The specified identifiable is not the nested child of a root identifiable. This happens,
        /// for example, when the parent chain of the specified identifiable objects contains a custom/overridden
        /// object that does not inherit from the appropriate provided implementations.</para>
        /// <para><i>-or-</i></para>
        /// <para>A cycle has been encountered during the construction of the identification path.</para>
        /// </exception>
        private protected static IEnumerable<ReferenceId> BuildComponents(IIdentifiable identifiable, bool includeRoot)
        {
            // The dictionary serves both as the cycle check, keyed on the object, and as the
            // ordered collection of components, collected from the leaf upwards.
            var pathIdentifiables = new Dictionary<IIdentifiable, ReferenceId>();

            IIdentifiable currentIdentifiable = identifiable;

            while (currentIdentifiable != null)
            {
                // Revisiting an object means the IdContext chain loops back on itself and would
                // otherwise never reach a root.
                if (pathIdentifiables.ContainsKey(currentIdentifiable))
                {
                    throw new InvalidOperationException("The identification path contains a cycle.");
                }

                // The nested check comes first, so an object implementing both interfaces is
                // treated as nested and its context chain is followed past it.
                if (currentIdentifiable is INestedIdentifiable nestedIdentifiable)
                {
                    pathIdentifiables.Add(currentIdentifiable, nestedIdentifiable.ReferenceId);
                    currentIdentifiable = nestedIdentifiable.IdContext;
                }
                else if (currentIdentifiable is IRootIdentifiable rootIdentifiable)
                {
                    if (includeRoot)
                    {
                        pathIdentifiables.Add(currentIdentifiable, rootIdentifiable.ReferenceId);
                    }
                    // A root ends the walk even when it is left out of the path.
                    currentIdentifiable = null;
                }
                else
                {
                    throw new InvalidOperationException("The identifiable object of type " + currentIdentifiable.GetType().Name + " does not implement any of the expected interfaces.");
                }
            }

            // This relies on the dictionary enumerating values in insertion order when nothing is
            // removed, which is true of the current Dictionary implementation but not guaranteed
            // by its contract; reversing turns leaf-to-root into root-to-leaf.
            return pathIdentifiables.Values.Reverse();
        }
    }
}
