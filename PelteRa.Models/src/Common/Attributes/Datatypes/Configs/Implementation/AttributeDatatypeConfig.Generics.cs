/*
 * Adds a typed ValidateValue to the datatype configuration base. Each concrete config implements
 * it to return an issue for a bad value, or null when the value is accepted.
 */
using System.ComponentModel;
using PelteRa.Models.Issues;
using Utilities.DotNet.Observables;

namespace PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation;

internal abstract class AttributeDatatypeConfig<TValue> : AttributeDatatypeConfig, IAttributeDatatypeConfig<TValue>, IAttributeDatatypeConfig, INotifyPropertyChangedEx, INotifyPropertyChanged
{
	public abstract IIssueInfo? ValidateValue(TValue value);

	private protected AttributeDatatypeConfig()
	{
	}
}
