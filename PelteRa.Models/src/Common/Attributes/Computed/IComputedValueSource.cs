namespace PelteRa.Models.Common.Attributes.Computed {
	/// <summary>
	/// Provides computed attribute info, e.g. a <see cref="StructuredDocument.Items.AttributeContainer"/>
	/// so that computed attributes can evaluate before ever being assigned to a value.
	/// </summary>
	public interface IComputedValueSource {
		/// <summary>
		/// Gets the computed attribute info with the given name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The <see cref="ComputedAttributeInfo"/> or <c>null</c>, if no computed attribute with the given name exists.</returns>
		ComputedAttributeInfo? Find(string name);
	}
}
