using PelteRa.Models.Common.Naming;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// A selection choice within a selection datatype.
	/// </summary>
	public interface ISelectionChoice : INamedObjectWithDescriptionRW {
		/// <summary>
		/// Gets the id.
		/// </summary>
		int Id {
			// Identifies the choice within its selection datatype; GetChoiceById looks choices up
			// by this number.
			get;
		}
	}
}
