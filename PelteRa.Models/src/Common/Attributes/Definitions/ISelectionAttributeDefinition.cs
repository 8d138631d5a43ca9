using PelteRa.Models.Common.Attributes.Datatypes;
using System.Collections.Generic;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of a <see cref="EAttributeDataType.Selection"/>.
	/// </summary>
	public interface ISelectionAttributeDefinition : IAttributeDefinition<ISelectionValue> {
		/// <summary>
		/// Gets whether this is a multi selection.
		/// </summary>
		bool IsMultiSelection {
			// Determines whether CreateValue may receive more than one selected choice.
			get;
		}
		/// <summary>
		/// Gets whether an empty selection is allowed.
		/// </summary>
		bool AllowEmpty {
			// When false, a value with no selected choice fails validation.
			get;
		}
		/// <summary>
		/// Gets the underlying datatype configuration.
		/// </summary>
		new ISelectionAttributeDatatypeConfig DatatypeConfig {
			get;
		}

		/// <summary>
		/// Creates a new <see cref="ISelectionValue"/> which matches the <see cref="IAttributeDefinition.Type"/> and with the given selected values.
		/// </summary>
		/// <param name="selectedChoices">The selected choices.</param>
		/// <returns>The new <see cref="ISelectionValue"/>.</returns>
		ISelectionValue CreateValue(IEnumerable<ISelectionChoice> selectedChoices);
		/// <summary>
		/// Creates a new <see cref="ISelectionValue"/> which matches the <see cref="IAttributeDefinition.Type"/> and with the given selected value.
		/// </summary>
		/// <param name="selectedChoice">The selected choice.</param>
		/// <returns>The new <see cref="ISelectionValue"/>.</returns>
		ISelectionValue CreateValue(ISelectionChoice selectedChoice);
		/// <summary>
		/// Sets whether to allow multi selection.
		/// </summary>
		/// <param name="multiSelection">Whether to allow multi selection.</param>
		/// <exception cref="System.ArgumentException">If multi selection is true.</exception>
		void SetMultiSelection(bool multiSelection);
	}
}
