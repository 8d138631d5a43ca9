namespace PelteRa.AttachedProperties
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Media.Animation;

	/// <summary>
	/// Programmatic, eased smooth scrolling of a <see cref="ScrollViewer" />.
	/// </summary>
	internal static class ScrollGlide
	{
		/// <summary>
		/// The default glide duration of 260 ms.
		/// </summary>
		public static readonly Duration Default = new Duration(TimeSpan.FromMilliseconds(260));

		/// <summary>
		/// Distances below half a pixel are treated as already there, so no animation starts for
		/// them.
		/// </summary>
		private const double MinimumDistance = 0.5;

		public static void To(ScrollViewer viewer, double offset, Duration? duration = null)
		{
			// Clamps the target into 0 to ScrollableHeight; for example 900 with 700 scrollable
			// glides to 700.
			double destination = Math.Max(0, Math.Min(offset, viewer.ScrollableHeight));
			if (Math.Abs(destination - viewer.VerticalOffset) < MinimumDistance)
			{
				return;
			}

			var gliding = new DoubleAnimation(destination, duration ?? Default, FillBehavior.HoldEnd)
			{
				From = viewer.VerticalOffset,
				EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
			};

			// The animation starts from the viewer's real offset; a near-zero base with the viewer
			// scrolled elsewhere is also synced to that offset to avoid jumping to the top.
			object baseline = viewer.GetValue(OffsetProperty);
			if ((baseline is double baseOffset) &&
				(Math.Abs(baseOffset) < MinimumDistance) &&
				(viewer.VerticalOffset > MinimumDistance))
			{
				viewer.SetValue(OffsetProperty, viewer.VerticalOffset);
			}

			// HoldEnd keeps the final value, and each new call replaces the running glide from the
			// viewer's current offset.
			viewer.BeginAnimation(OffsetProperty, gliding);
		}

		public static ScrollViewer Of(DependencyObject element)
		{
			for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
			{
				if (current is ScrollViewer viewer)
				{
					return viewer;
				}
			}

			return null;
		}

		/// <summary>
		/// Depth-first search that returns the first ScrollViewer at or below the root, or null.
		/// </summary>
		public static ScrollViewer Inside(DependencyObject root)
		{
			if (root is ScrollViewer viewer)
			{
				return viewer;
			}

			for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
			{
				var found = Inside(VisualTreeHelper.GetChild(root, index));
				if (found != null)
				{
					return found;
				}
			}

			return null;
		}

		/// <summary>
		/// The private Offset property exists only so ScrollToVerticalOffset, which cannot be
		/// animated directly, follows an animation.
		/// </summary>
		private static void OnOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is ScrollViewer viewer)
			{
				viewer.ScrollToVerticalOffset((double)e.NewValue);
			}
		}

		private static readonly DependencyProperty OffsetProperty = DependencyProperty.RegisterAttached(
			"Offset", typeof(double), typeof(ScrollGlide), new PropertyMetadata(0d, OnOffsetChanged));
	}
}
