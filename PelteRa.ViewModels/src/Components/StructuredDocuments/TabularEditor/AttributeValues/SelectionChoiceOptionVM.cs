using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Naming;

using Utilities.DotNet.Observables;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// Checkbox option mirroring one <see cref="ISelectionChoice"/> for the multi-select checklist.
/// Toggling it routes the new selection set back through <see cref="MultiSelectionAttributeValueVM"/>,
/// which owns the attribute mutation and undo handling.
/// </summary>
public sealed class SelectionChoiceOptionVM : ObservableObject
{
	private readonly Action<ISelectionChoice, bool> m_toggle;
	private bool m_isSelected;

	public ISelectionChoice Choice { get; }

	public string Name => Choice.Name;

	public bool IsSelected
	{
		get => m_isSelected;
		set
		{
			// An unchanged value returns early and never calls back into the owner.
			if (m_isSelected == value) return;
			m_isSelected = value;
			OnPropertyChanged(nameof(IsSelected));
			// Called after the local flag changes, so the owner sees a state that matches the
			// checkbox.
			m_toggle(Choice, value);
		}
	}

	/// <summary>
	/// Updates the checkbox from the owner's state without calling back into the owner.
	/// </summary>
	internal void Refresh(bool isSelected)
	{
		if (m_isSelected == isSelected) return;
		m_isSelected = isSelected;
		OnPropertyChanged(nameof(IsSelected));
	}

	public SelectionChoiceOptionVM(ISelectionChoice choice, bool isSelected, Action<ISelectionChoice, bool> toggle)
	{
		Choice = choice;
		m_isSelected = isSelected;
		m_toggle = toggle;
	}
}
