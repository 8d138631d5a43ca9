// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Windows;

namespace Utilities.DotNet.WPF.Common;

/// <summary>
/// A signal a view model sends to its view, e.g. to move the keyboard focus to a field: the view model
/// calls <see cref="Activate"/> and whoever listens to <see cref="Activated"/> acts. An element whose
/// attached property <see cref="FocusTriggerProperty"/> is bound to a trigger takes the focus when the
/// trigger is activated.
/// </summary>
public class DelegateTrigger
{
    /// <summary>
    /// Raised by <see cref="Activate"/>.
    /// </summary>
    public event EventHandler? Activated;

    public void Activate()
    {
        Activated?.Invoke(this, EventArgs.Empty);

        foreach (var element in m_focusTargets.ToList())
        {
            // The element may not be laid out yet (e.g. a row just added): it is focused once it is.
            element.Dispatcher.BeginInvoke(() => element.Focus());
        }
    }

    #region Attached Property

    public static readonly DependencyProperty FocusTriggerProperty = DependencyProperty.RegisterAttached(
        "FocusTrigger", typeof(DelegateTrigger), typeof(DelegateTrigger), new PropertyMetadata(null, OnFocusTriggerChanged));

    public static DelegateTrigger? GetFocusTrigger(DependencyObject element)
    {
        return (DelegateTrigger?)element.GetValue(FocusTriggerProperty);
    }

    public static void SetFocusTrigger(DependencyObject element, DelegateTrigger? value)
    {
        element.SetValue(FocusTriggerProperty, value);
    }

    private static void OnFocusTriggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        if (e.OldValue is DelegateTrigger oldTrigger)
        {
            oldTrigger.m_focusTargets.Remove(element);
        }

        if (e.NewValue is DelegateTrigger newTrigger)
        {
            newTrigger.m_focusTargets.Add(element);
        }
    }

    #endregion

    private readonly List<UIElement> m_focusTargets = new();
}
