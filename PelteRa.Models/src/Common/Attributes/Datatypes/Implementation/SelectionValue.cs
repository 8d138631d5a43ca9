/*
 * The value of a selection attribute: an observable list of chosen choices, checked against the
 * choices the selection config offers. A value is built either from choice objects, which must all
 * be among AvailableChoices, or from stored text of comma-separated ids resolved through the
 * config. GetValueToStore produces that text again. ValidationStatus warns when nothing is
 * selected and the config does not allow empty.
 */
using System.Linq;
using PelteRa.Models.Issues;
using PelteRa.Models.Issues.Implementation;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;

namespace PelteRa.Models.Common.Attributes.Datatypes.Implementation;

internal sealed class SelectionValue : ObservableObject, ISelectionValue, IValidating
{
	private readonly ISelectionAttributeDatatypeConfig m_datatypeConfig;

	private readonly ObservableList<ISelectionChoice> m_selectedChoices = new ObservableList<ISelectionChoice>();

	public IObservableReadOnlyCollection<ISelectionChoice> AvailableChoices => m_datatypeConfig.AvailableChoices;

	public IObservableReadOnlyCollection<ISelectionChoice> SelectedChoices => m_selectedChoices;

	public bool IsMultiSelection { get; }

	public IIssueInfo? ValidationStatus
	{
		get
		{
			// Computed on each read, so it always reflects the current selection and AllowEmpty.
			if (m_selectedChoices.Any() || m_datatypeConfig.AllowEmpty)
			{
				return null;
			}
			return new IssueInfo(EIssueSeverity.Warning, I18N.LibraryLocalizer.Localize($"The value has no choices selected"));
		}
	}

	internal SelectionValue(IAttributeDatatype datatype, bool isMultiSelection)
	{
		// A datatype whose config is not a selection config is rejected.
		if (!(datatype.Config is ISelectionAttributeDatatypeConfig datatypeConfig))
		{
			throw new ArgumentException("Invalid datatype");
		}
		this.m_datatypeConfig = datatypeConfig;
		IsMultiSelection = isMultiSelection;
	}

	internal SelectionValue(IAttributeDatatype datatype, bool isMultiSelection, IEnumerable<ISelectionChoice> selectedChoices)
	{
		if (!(datatype.Config is ISelectionAttributeDatatypeConfig datatypeConfig))
		{
			throw new ArgumentException("Invalid datatype");
		}
		this.m_datatypeConfig = datatypeConfig;
		IsMultiSelection = isMultiSelection;
		SelectChoices(selectedChoices);
	}

	internal SelectionValue(string? storedValue, bool isMultiSelection, ISelectionAttributeDatatypeConfig datatype)
	{
		m_datatypeConfig = datatype;
		IsMultiSelection = isMultiSelection;
		IEnumerable<int> choiceIds;
		try
		{
			// Example: " 3, 1,,2" gives ids 3, 1 and 2, because empty items are skipped. Null or
			// non-numeric input is rethrown as ArgumentException.
			choiceIds = (from item in (from v in storedValue.Split(',').Select((string v) => v.Trim())
					where !string.IsNullOrEmpty(v)
					select v)
				select int.Parse(item)).ToList();
		}
		catch (Exception ex)
		{
			throw new ArgumentException("Invalid selection value '" + storedValue + "'", ex);
		}
		List<ISelectionChoice> list = new List<ISelectionChoice>();
		// Every id must resolve to a choice in the config; a single unknown id fails the whole
		// load.
		foreach (int choiceId in choiceIds)
		{
			ISelectionChoice choiceById = m_datatypeConfig.GetChoiceById(choiceId);
			if (choiceById == null)
			{
				throw new ArgumentException($"Invalid choice identifier '{choiceId}'");
			}
			list.Add(choiceById);
		}
		m_selectedChoices.AddRange(list);
	}

	internal string GetValueToStore()
	{
		// Ids are sorted ascending, so a selection of ids 3 and 1 stores "1,3". No selection
		// stores an empty string.
		IOrderedEnumerable<int> ids = from id in m_selectedChoices.Select((ISelectionChoice choice) => choice.Id)
			orderby id
			select id;
		return string.Join(",", ids);
	}

	private void SelectChoices(IEnumerable<ISelectionChoice> choices)
	{
		// Validation runs before Clear, so rejected input leaves the current selection untouched.
		if (!AreChoicesValid(choices))
		{
			throw new System.ArgumentException("Invalid choices");
		}
		List<ISelectionChoice> list = choices.ToList();
		m_selectedChoices.Clear();
		if (IsMultiSelection)
		{
			m_selectedChoices.AddRange(list);
		}
		else if (list.Count > 0)
		{
			// In single-selection mode, only the first supplied choice is kept.
			m_selectedChoices.Add(list[0]);
		}
	}

	private bool AreChoicesValid(IEnumerable<ISelectionChoice> choices)
	{
		return choices.All((ISelectionChoice choice) => IsChoiceValid(choice));
	}

	private bool IsChoiceValid(ISelectionChoice choice)
	{
		return AvailableChoices.Contains(choice);
	}
}
