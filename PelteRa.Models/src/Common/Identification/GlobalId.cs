using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Models.Common.Identification
{
    /// <summary>
    /// Globally-qualified identification path.
    /// Begins at the objects' root, containing each identifiable among the hierarchy.
    /// </summary>
    public sealed class GlobalId : PathId, IEquatable<GlobalId>
    {
        /// <summary>
        /// Reference ID of the first component of the path.
        /// </summary>
        public ReferenceId RootId
        {
            get
            {
                // The path is never empty when built from an identifiable through Build, since it
                // includes at least the root, but a path parsed from text or built from an empty
                // sequence would make this indexer throw.
                return Components[0];
            }
        }

        /// <summary>
        /// Constructs an instance of this class from the specified textual representation.
        /// </summary>
        /// <param name="textValue">The textual representation of the identification path.</param>
        public GlobalId(string textValue)
            : base(textValue) { }

        /// <summary>
        /// Constructs an instance of this class from the specified components.
        /// </summary>
        /// <param name="components">The object identification components that shall comprise the created instance.</param>
        public GlobalId(IEnumerable<ReferenceId> components)
            : base(components) { }

        /// <summary>
        /// Builds a globally-qualified identification path based upon the specified identifiable object.
        /// </summary>
        /// <param name="identifiable">The object for which the identification path shall be created.</param>
        /// <exception cref="InvalidOperationException">
        /// <para>The specified identifiable is not the nested child of a root identifiable. This happens,
        /// for example, when the parent chain of the specified identifiable objects contains a custom/overridden
        /// object that does not inherit from the appropriate provided implementations.</para>
        /// <para><i>-or-</i></para>
        /// <para>A cycle has been encountered during the construction of the identification path.</para>
        /// </exception>
        public static GlobalId Build(IIdentifiable identifiable)
        {
            // Passing true keeps the root's reference ID as the first component, which is what
            // distinguishes a global path from a local one.
            return new GlobalId(BuildComponents(identifiable, true));
        }

        #region IEquatable<GlobalId> Members

        /// <inheritdoc />
        public bool Equals(GlobalId other)
        {
            // Comparison is component by component in order, so each pair uses ReferenceId
            // equality, where a "*" object type on either side matches any type with the same
            // unique ID.
            return Components.SequenceEqual(other.Components);
        }

        #endregion
    }
}
