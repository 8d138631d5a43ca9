/*
 * Attaches a CompletionController to a Control when the Enable flag turns true and detaches it
 * when the flag turns false. The controller is held in a private attached property, so each
 * control owns at most one, and it lives as long as that property holds it.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelteRa.AttachedProperties
{
    public static class InlineCompletion
    {
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.RegisterAttached("Enable", typeof(bool), typeof(InlineCompletion),
                new PropertyMetadata(false, OnEnableChanged));

        public static void SetEnable(DependencyObject d, bool value) => d.SetValue(EnableProperty, value);
        public static bool GetEnable(DependencyObject d) => (bool)d.GetValue(EnableProperty);

        /// <summary>
        /// Private so only this class can replace or detach a control's controller.
        /// </summary>
        private static readonly DependencyProperty ControllerProperty =
            DependencyProperty.RegisterAttached("Controller", typeof(CompletionController), typeof(InlineCompletion),
                new PropertyMetadata(null));

        /// <summary>
        /// Detaches any existing controller and attaches a new one when enabled.
        /// </summary>
        private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Enable set on a non-Control element is stored but creates nothing.
            if (d is not Control control)
            {
                return;
            }

            (control.GetValue(ControllerProperty) as CompletionController)?.Detach();
            // Clearing before creating ensures a detached controller is never left referenced,
            // even when the new value is false.
            control.SetValue(ControllerProperty, null);

            if (e.NewValue is true)
            {
                control.SetValue(ControllerProperty, new CompletionController(control));
            }
        }
    }
}
