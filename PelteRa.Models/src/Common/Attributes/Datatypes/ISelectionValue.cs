using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// Possible values of a <see cref="EAttributeDataType.Selection"/>.
	/// </summary>
	public interface ISelectionValue : IValidating {
		/// <summary>
		/// Gets the available choices.
		/// </summary>
		IObservableReadOnlyCollection<ISelectionChoice> AvailableChoices {
			get;
		}
		/// <summary>
		/// Gets the selected choices.
		/// </summary>
		IObservableReadOnlyCollection<ISelectionChoice> SelectedChoices {
			// A value that is not a multi selection is expected to hold at most one choice here.
			get;
		}
		/// <summary>
		/// Gets whether this is a multi selection.
		/// </summary>
		bool IsMultiSelection {
			get;
		}
	}
}
