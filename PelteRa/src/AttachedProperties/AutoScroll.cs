/*
 * Lets a ScrollViewer opt in to following its content through the attached FollowsContent flag,
 * which subscribes or unsubscribes a shared static ScrollChanged handler as the flag changes.
 * Per-viewer state lives in the private Following attached property, which starts true on every
 * element. The handler's logic is defined in another part of this partial class, alongside the end
 * tolerance and glide duration kept here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PelteRa.AttachedProperties
{
    public static partial class AutoScroll
    {
        /// <summary>
        /// Slack within which the view still counts as sitting at the end.
        /// </summary>
        private const double AT_END_TOLERANCE = 48.0;

        /// <summary>
        /// Defaults to false, so no handler is attached until a caller sets it true; the callback
        /// fires only when the stored value actually changes.
        /// </summary>
        public static readonly DependencyProperty FollowsContentProperty =
             DependencyProperty.RegisterAttached(
                "FollowsContent",
                typeof(bool),
                typeof(AutoScroll),
                new PropertyMetadata(false, OnFollowsContentChanged)
                );

        public static void SetFollowsContent(DependencyObject element, bool value)
        {
            element.SetValue(FollowsContentProperty, value);
        }

        public static bool GetFollowsContent(DependencyObject element)
        {
            return (bool)element.GetValue(FollowsContentProperty);
        }

        /// <summary>
        /// Per-instance following state; defaults to true.
        /// </summary>
        private static readonly DependencyProperty FollowingProperty =
             DependencyProperty.RegisterAttached(
                "Following",
                typeof(bool),
                typeof(AutoScroll),
                new PropertyMetadata(true)
                );

        /// <summary>
        /// Duration of the glide toward new content.
        /// </summary>
        private static readonly Duration GLIDE = new Duration(TimeSpan.FromMilliseconds(260));

        /// <summary>
        /// Non-ScrollViewer targets are ignored, so setting the flag on them stores the value but
        /// has no effect.
        /// </summary>
        private static void OnFollowsContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer sv)
            {
                return;
            }

            // Removing first keeps at most one subscription per viewer, and it is the whole effect
            // of switching the flag to false; removing a handler that was never added is a no-op.
            sv.ScrollChanged -= OnScrollChanged;

            if ((bool)e.NewValue)
            {
                sv.ScrollChanged += OnScrollChanged;
            }
        }
    }
}
