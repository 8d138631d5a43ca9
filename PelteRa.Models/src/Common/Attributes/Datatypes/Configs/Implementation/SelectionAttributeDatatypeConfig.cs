/*
 * Holds the choices for a selection attribute and whether an empty list is acceptable, and reads
 * and writes them as child elements and an attribute of an XML element. Choice IDs act as keys:
 * adding a duplicate ID throws, a choice whose ID changes triggers a duplicate check, and saving
 * checks again. The config subscribes to the change events of each added choice and unsubscribes
 * on removal or disposal. ValidationStatus warns when there are no choices, unless an empty list
 * is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using PelteRa.Models.Common.Attributes.Datatypes.Implementation;
using PelteRa.Models.Exceptions;
using PelteRa.Models.I18N;
using PelteRa.Models.Issues;

using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation
{

  internal sealed class SelectionAttributeDatatypeConfig : AttributeDatatypeConfig<ISelectionValue>, ISelectionAttributeDatatypeConfig
  {
    public override EAttributeDataType Type => EAttributeDataType.Selection;

    /// <summary>
    /// Only the number of choices decides this; AllowEmpty has no effect on it.
    /// </summary>
    public override bool HasDefaultValues => AvailableChoices.Count == 0;
    public IObservableReadOnlyCollection<ISelectionChoice> AvailableChoices => m_availableChoices;

    public bool AllowEmpty
    {
      get => m_allowEmpty;
      set
      {
        if (m_allowEmpty == value)
          return;

        SetProperty(ref m_allowEmpty, value);
        ValidateChoices();
      }
    }

    public IIssueInfo? ValidationStatus
    {
      get => m_validationStatus;
      private set
      {
        if (Equals(m_validationStatus, value))
          return;

        m_validationStatus = value;
        OnPropertyChanged(nameof(ValidationStatus));
      }
    }

    public ISelectionChoice CreateChoice(string name, string? description = null)
    {
      // The new choice is not added to the list. IDs come from the current list, so a choice must
      // be added with AddChoice before the next one is created if it is to get a distinct ID.
      return new SelectionChoice(GetNextId(), name, description);
    }

    public void AddChoice(ISelectionChoice choice)
    {
      // Choices are compared by ID alone, so a choice with a different name but an existing ID is
      // rejected.
      if (m_availableChoices.Any(c => AreChoicesEquivalent(c, choice)))
        throw new ArgumentException("Choice with the same ID already exists");

      choice.PropertyChanged += OnChoicePropertyChangedEvent;
      m_availableChoices.Add((SelectionChoice)choice);
      ValidateChoices();
    }

    public void RemoveChoice(ISelectionChoice choice)
    {
      choice.PropertyChanged -= OnChoicePropertyChangedEvent;
      m_availableChoices.Remove((SelectionChoice)choice);
      ValidateChoices();
    }

    private void ValidateChoices()
    {
      // With no choices and AllowEmpty false, the status is a warning. Adding one choice or
      // setting AllowEmpty clears it.
      if (m_availableChoices.Count == 0 && !AllowEmpty)
        ValidationStatus = new Issues.Implementation.IssueInfo(EIssueSeverity.Warning, LibraryLocalizer.Localize($"The selection has no choices"));
      else
        ValidationStatus = null;
    }

    public ISelectionChoice? GetChoiceById(int id)
    {
      return AvailableChoices.FirstOrDefault(choice => choice.Id == id);
    }

    public override IIssueInfo? ValidateValue(ISelectionValue value)
    {
      return value.ValidationStatus;
    }


    private sealed class ChoicesComparer : IEqualityComparer<ISelectionChoice>
    {
      public bool Equals(ISelectionChoice? x, ISelectionChoice? y)
      {
        if (x == null)
          return y == null;
        else if (y == null)
          return false;

        return AreChoicesEquivalent(x, y);
      }

      public int GetHashCode(ISelectionChoice obj)
      {
        // Hashing by ID matches equality by ID, so choices that compare equal also hash alike.
        return obj.Id;
      }


      public static ChoicesComparer Instance { get; } = new();
    }


    internal SelectionAttributeDatatypeConfig()
    {
      ValidateChoices();
    }

    internal SelectionAttributeDatatypeConfig(XElement sourceElement)
    {
      foreach (XElement choiceTag in sourceElement.Elements(CHOICE_TAGNAME))
        AddChoice(new SelectionChoice(choiceTag));

      // AllowEmpty is set after the choices. If it reads false, the same as the field's default,
      // the setter returns early, so the explicit ValidateChoices below still computes the status.
      AllowEmpty = sourceElement.OptionalAttributeBool(ALLOWEMPTY_ATTRNAME) ?? false;
      ValidateChoices();
    }


    internal override void SaveTo(XElement targetElement)
    {
      // Throws ConsistencyException before anything is written if two choices share an ID, which
      // can happen when an ID is changed after the choice was added.
      CheckConsistency();
      foreach (SelectionChoice choice in m_availableChoices)
      {
        var choiceTag = new XElement(CHOICE_TAGNAME);
        choice.SaveTo(choiceTag);
        targetElement.Add(choiceTag);
      }

      if (AllowEmpty)
        targetElement.SetAttributeValue(ALLOWEMPTY_ATTRNAME, true);
    }

    protected override void Dispose(bool disposing)
    {
      // Unsubscribing happens on either path, while the choices and the collection are disposed
      // only when disposing is true.
      foreach (SelectionChoice selectionChoice in m_availableChoices)
        selectionChoice.PropertyChanged -= OnChoicePropertyChangedEvent;

      if (disposing)
      {
        m_availableChoices.DisposeAll();
        m_availableChoices.Dispose();
      }

      base.Dispose(disposing);
    }

    private static bool AreChoicesEquivalent(ISelectionChoice x, ISelectionChoice y)
    {
      return x.Id == y.Id;
    }

    private void CheckConsistency()
    {
      if (!m_availableChoices.AllDistinct(ChoicesComparer.Instance))
        throw new ConsistencyException("Different choices with the same ID are not allowed");
    }

    private int GetNextId()
    {
      // Example: IDs 0 and 3 give 4, and an empty list gives 0. Gaps below the highest ID are not
      // reused.
      int id = 0;
      if (m_availableChoices.Any())
        id = m_availableChoices.Max(c => c.Id) + 1;

      return id;
    }

    private void OnChoicePropertyChangedEvent(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // Check consistency if the primary key changed
      if (e.PropertyName == nameof(ISelectionChoice.Id))
        CheckConsistency();
    }


    private const string CHOICE_TAGNAME = "Choice";
    private const string ALLOWEMPTY_ATTRNAME = "allow-empty";

    private readonly ObservableCollection<SelectionChoice> m_availableChoices = new();
    private bool m_allowEmpty;
    private IIssueInfo? m_validationStatus;
  }

}
