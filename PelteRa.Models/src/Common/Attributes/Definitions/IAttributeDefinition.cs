using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Issues;
using System.ComponentModel;
using Utilities.DotNet.Observables;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of an attribute.
	/// </summary>
	public interface IAttributeDefinition : INamedObjectWithDescriptionRW, INotifyPropertyChanged, INotifyPropertyChangedEx, INestedIdentifiable {
		/// <summary>
		/// Gets the underlying <see cref="EAttributeDataType"/>.
		/// </summary>
		EAttributeDataType Type {
			get;
		}
		/// <summary>
		/// Gets the linked datatype which defines the possible values.
		/// </summary>
		IAttributeDatatype Datatype {
			get;
		}
		/// <summary>
		/// The validation status of the initial value defined in <see cref="IAttributeDefinition{TValue}.InitialValue"/>.
		/// </summary>
		IIssueInfo InitialValueValidationStatus {
			get;
		}
		/// <summary>
		/// Gets or sets the auto id configuration, or <c>null</c> to disable auto id generation for this attribute.
		/// </summary>
		AutoIdConfiguration AutoId {
			// A null value turns auto id generation off for this attribute.
			get;
			set;
		}
		/// <summary>
		/// Gets or sets whether this is a main content attribute.
		/// </summary>
		bool IsMainContent {
			// Marks the attribute as main content of the item.
			get;
			set;
		}
	}
}
