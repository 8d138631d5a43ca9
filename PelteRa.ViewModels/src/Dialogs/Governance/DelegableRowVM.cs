/*
 * Holds one capability row for a checkbox list: fixed identifiers and a display scope, plus a
 * selection flag that raises PropertyChanged so bound views update.
 */
namespace PelteRa.ViewModels.Dialogs.Governance;

using System.ComponentModel;

/// <summary>
/// One capability behind the dialog's "Allow this" checkboxes.
/// </summary>
public sealed class DelegableRowVM : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Rows start checked, so a capability counts as selected unless the user clears it.
    /// </summary>
    bool m_isSelected = true;

    public DelegableRowVM(string capabilityId, string title, string? scope)
    {
        CapabilityId = capabilityId;
        Title = title;
        Scope = scope;
        // A null scope is shown as the whole project, while Scope itself stays null.
        ScopeText = scope ?? "whole project";
    }

    public string CapabilityId { get; }
    public string Title { get; }
    public string? Scope { get; }
    public string ScopeText { get; }
    public bool IsSelected
    {
        get
        {
            return m_isSelected;
        }
        set
        {
            if (m_isSelected == value)
                return;
            m_isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
