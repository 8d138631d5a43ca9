using PelteRa.Models.Issues;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// The configuration of <see cref="EAttributeDataType.Selection"/>.
	/// </summary>
	public interface ISelectionAttributeDatatypeConfig : IAttributeDatatypeConfig<ISelectionValue> {
		/// <summary>
		/// Gets the available choices.
		/// </summary>
		IObservableReadOnlyCollection<ISelectionChoice> AvailableChoices {
			// Choices live here; values refer to these and do not own copies of their own.
			get;
		}
		/// <summary>
		/// Gets or sets whether to allow an empty value.
		/// </summary>
		bool AllowEmpty { get; set; }
		/// <summary>
		/// Gets the validation status of the selection definition.
		/// </summary>
		IIssueInfo ValidationStatus {
			get;
		}

		/// <summary>
		/// Creates a new unattached choice. This does not automatically add the choice to
		/// <see cref="AvailableChoices"/>. For that, call <see cref="AddChoice(ISelectionChoice)"/>.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		/// <returns>The <see cref="ISelectionChoice"/>.</returns>
		ISelectionChoice CreateChoice(string name, string description = null);
		/// <summary>
		/// Adds a new selection choice. It must have been created using using <see cref="CreateChoice(string, string)"/> before.
		/// </summary>
		/// <param name="choice">The selection choice.</param>
		void AddChoice(ISelectionChoice choice);
		/// <summary>
		/// Removes a selection choice.
		/// </summary>
		/// <param name="choice">The selection choice.</param>
		void RemoveChoice(ISelectionChoice choice);
		/// <summary>
		/// Gets the <see cref="ISelectionChoice"/> with the given id.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <returns>The <see cref="ISelectionChoice"/>.</returns>
		ISelectionChoice GetChoiceById(int id);
	}
}
