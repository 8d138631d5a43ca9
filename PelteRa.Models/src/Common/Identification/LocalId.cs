namespace PelteRa.Models.Common.Identification
{
    /// <summary>
    /// Locally-qualified identification path.
    /// Contains identifiables that are constituents of a root identifiable.
    /// </summary>
    public sealed class LocalId : PathId, IEquatable<LocalId>
    {
        /// <summary>
        /// Constructs an instance of this class from the specified textual representation.
        /// </summary>
        /// <param name="textValue">The textual representation of the identification path.</param>
        public LocalId(string textValue)
            : base(textValue) { }

        /// <summary>
        /// Constructs an instance of this class from the specified components.
        /// </summary>
        /// <param name="components">The object identification components that shall comprise the created instance.</param>
        public LocalId(IEnumerable<ReferenceId> components)
            : base(components) { }

        /// <summary>
        /// Builds a locally-qualified identification path based upon the specified identifiable object.
        /// </summary>
        /// <param name="identifiable">The object for which the identification path shall be created.</param>
        /// <exception cref="InvalidOperationException">
        /// <para>The specified identifiable is not the nested child of a root identifiable. This happens,
        /// for example, when the parent chain of the specified identifiable objects contains a custom/overridden
        /// object that does not inherit from the appropriate provided implementations.</para>
        /// <para><i>-or-</i></para>
        /// <para>A cycle has been encountered during the construction of the identification path.</para>
        /// </exception>
        public static LocalId Build(IIdentifiable identifiable)
        {
            // Passing false drops the root, so the first component is the root's direct child and
            // two documents can yield equal local paths for corresponding elements.
            return new LocalId(BuildComponents(identifiable, false));
        }

        #region IEquatable<LocalId> Members

        /// <inheritdoc />
        public bool Equals(LocalId other)
        {
            // A null argument is not handled here and dereferencing it throws.
            return Components.SequenceEqual(other.Components);
        }

        #endregion
    }
}
