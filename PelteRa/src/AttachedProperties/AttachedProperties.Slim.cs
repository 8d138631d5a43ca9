/*
 * Attached WPF behaviours. SmoothScroll catches bring-into-view requests on elements that opt in,
 * works out the offset that puts the target row inside the viewport plus a margin, and hands it to
 * ScrollGlide.To in place of WPF's own scrolling. TextSearchHighlight keeps a HighlightAdorner on
 * a TextBox or RichTextBox while a term is set; the adorner paints every case-insensitive match
 * and paints the match at CurrentOccurrence in a stronger brush. Changes to either property, and
 * the control's Loaded and Unloaded events, create, update or remove that adorner. The colour
 * classes expose fixed colours and frozen brushes made from them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PelteRa.AttachedProperties
{
	public static class SmoothScroll
	{
		/// <summary>
		/// Opt-in flag, false by default; only FrameworkElements react to it.
		/// </summary>
		public static readonly DependencyProperty EnabledProperty =
			DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(SmoothScroll),
				new PropertyMetadata(false, OnEnabledChanged));

		/// <summary>
		/// Pixels left between the target row and the viewport edge after scrolling.
		/// </summary>
		private const double EDGE_MARGIN = 24d;

		public static void SetEnabled(DependencyObject element, bool value)
		{
			element.SetValue(EnabledProperty, value);
		}

		public static bool GetEnabled(DependencyObject element)
		{
			return (bool)element.GetValue(EnabledProperty);
		}

		/// <summary>
		/// The handler is always removed before it is added, so setting true twice still leaves
		/// only one subscription, and setting false leaves none.
		/// </summary>
		private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not FrameworkElement element) return;
			element.RequestBringIntoView -= OnRequestBringIntoView;
			if ((bool)e.NewValue)
			{
				element.RequestBringIntoView += OnRequestBringIntoView;
			}
		}

		private static void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
		{
			// Items with zero height, such as collapsed or unmeasured ones, are left to WPF.
			if (sender is not FrameworkElement { ActualHeight: > 0 } item) return;
			if (ScrollGlide.Of(item) is not { ScrollableHeight: > 0 } scroller) return;
			// With CanContentScroll the offset is counted in items, not pixels, so WPF keeps the request.
			if (scroller.CanContentScroll) return;
			// The target object is preferred over the original source when picking the row inside
			// the item.
			var target = RowOf(item, e.TargetObject as DependencyObject ?? e.OriginalSource as DependencyObject);
			Rect rect;
			// TransformToAncestor throws when the target is not connected to the scroller's visual tree.
			try
			{
				rect = target.TransformToAncestor(scroller).TransformBounds(new Rect(0, 0, target.ActualWidth, target.ActualHeight));
			}
			catch (InvalidOperationException)
			{
				return;
			}
			double offset;
			// Example: VerticalOffset 100, ViewportHeight 300. A row whose top is at -40 gives 100
			// - 40 - 24 = 36. A row whose bottom is at 350 gives 100 + 50 + 24 = 174. A fully
			// visible row returns without marking the event handled.
			if (rect.Top < 0)
				offset = scroller.VerticalOffset + rect.Top - EDGE_MARGIN;
			else if (rect.Bottom > scroller.ViewportHeight)
				offset = scroller.VerticalOffset + (rect.Bottom - scroller.ViewportHeight) + EDGE_MARGIN;
			else
				return;
			// Marking the request handled keeps ancestor scroll viewers from applying their own
			// jump, so only ScrollGlide moves the view.
			e.Handled = true;
			ScrollGlide.To(scroller, offset);
		}

		/// <summary>
		/// A TreeViewItem's bounds include its expanded children, so scrolling to the item itself
		/// could try to show a whole subtree. RowOf narrows the target to the visible element that
		/// raised the request, or else to the template's PART_Header. Any other item is returned
		/// unchanged.
		/// </summary>
		private static FrameworkElement RowOf(FrameworkElement item, DependencyObject source)
		{
			if (item is not TreeViewItem treeItem) return item;
			// The source must have height, differ from the item, not be a nested TreeViewItem, and
			// lie inside this item.
			if (source is FrameworkElement { ActualHeight: > 0 } raw
				&& !ReferenceEquals(raw, item)
				&& raw is not TreeViewItem
				&& raw.IsDescendantOf(item))
			{
				return raw;
			}
			if (treeItem.Template?.FindName("PART_Header", treeItem) is FrameworkElement { ActualHeight: > 0 } header)
				return header;
			return item;
		}
	}

	public static class TextSearchHighlight
	{
		public static readonly DependencyProperty TermProperty =
			DependencyProperty.RegisterAttached("Term", typeof(string), typeof(TextSearchHighlight),
				new FrameworkPropertyMetadata(null, OnChanged));

		/// <summary>
		/// Zero-based index of the match, in text order, to paint as current; the default -1
		/// matches none.
		/// </summary>
		public static readonly DependencyProperty CurrentOccurrenceProperty =
			DependencyProperty.RegisterAttached("CurrentOccurrence", typeof(int), typeof(TextSearchHighlight),
				new FrameworkPropertyMetadata(-1, OnChanged));

		/// <summary>
		/// Per-control store for the adorner, so Sync and Remove find the same instance.
		/// </summary>
		private static readonly DependencyProperty AdornerProperty =
			DependencyProperty.RegisterAttached("Adorner", typeof(HighlightAdorner),
				typeof(TextSearchHighlight), new PropertyMetadata(null));

		/// <summary>
		/// Set once per control so Loaded and Unloaded are each subscribed only once, however often
		/// the properties change.
		/// </summary>
		private static readonly DependencyProperty HookedProperty =
			DependencyProperty.RegisterAttached("Hooked", typeof(bool),
				typeof(TextSearchHighlight), new PropertyMetadata(false));

		public static void SetTerm(DependencyObject o, string value) => o.SetValue(TermProperty, value);
		public static string GetTerm(DependencyObject o) => (string)o.GetValue(TermProperty);

		public static void SetCurrentOccurrence(DependencyObject o, int value) => o.SetValue(CurrentOccurrenceProperty, value);
		public static int GetCurrentOccurrence(DependencyObject o) => (int)o.GetValue(CurrentOccurrenceProperty);

		private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not TextBoxBase control)
				return;

			if (!(bool)control.GetValue(HookedProperty))
			{
				control.SetValue(HookedProperty, true);
				// The adorner layer does not exist before the control is in a visual tree, so Sync
				// runs again on Loaded to create the adorner then.
				control.Loaded += (s, _) => Sync((TextBoxBase)s);
				control.Unloaded += (s, _) => Remove((TextBoxBase)s);
			}

			Sync(control);
		}

		private static void Sync(TextBoxBase control)
		{
			// With no layer yet, this is a no-op, and the Loaded handler retries later.
			var layer = AdornerLayer.GetAdornerLayer(control);
			if (layer is null)
				return;

			var adorner = (HighlightAdorner)control.GetValue(AdornerProperty);
			string term = GetTerm(control);

			// A null or empty term tears down the adorner and its event subscriptions.
			if (string.IsNullOrEmpty(term))
			{
				if (adorner is not null)
				{
					layer.Remove(adorner);
					adorner.Dispose();
					control.SetValue(AdornerProperty, null);
				}
				return;
			}

			if (adorner is null)
			{
				adorner = new HighlightAdorner(control);
				control.SetValue(AdornerProperty, adorner);
				layer.Add(adorner);
			}

			adorner.Update(term, GetCurrentOccurrence(control));
		}

		/// <summary>
		/// On Unloaded the adorner is detached and disposed; the properties stay set, so Loaded
		/// builds a new one.
		/// </summary>
		private static void Remove(TextBoxBase control)
		{
			if (control.GetValue(AdornerProperty) is not HighlightAdorner adorner)
				return;

			AdornerLayer.GetAdornerLayer(control)?.Remove(adorner);
			adorner.Dispose();
			control.SetValue(AdornerProperty, null);
		}

		/// <summary>
		/// Draws the search matches over a text box, the current occurrence in a stronger colour.
		/// Nothing is drawn while the control has keyboard focus.
		/// </summary>
		private sealed class HighlightAdorner : Adorner, IDisposable
		{
			private static readonly Brush s_match = SearchHighlightColours.Match;
			private static readonly Brush s_current = SearchHighlightColours.CurrentMatch;

			/// <summary>
			/// The handlers are kept in fields so Dispose can remove the same delegate instances
			/// that were added.
			/// </summary>
			private readonly TextBoxBase m_control;
			private readonly TextChangedEventHandler m_onText;
			private readonly SizeChangedEventHandler m_onSize;
			private readonly KeyboardFocusChangedEventHandler m_onFocus;
			private readonly ScrollChangedEventHandler m_onScroll;

			private string m_term = "";
			private int m_currentOccurrence = -1;

			public HighlightAdorner(TextBoxBase control)
				: base(control)
			{
				m_control = control;
				// Not hit-testable, so mouse input still reaches the text underneath.
				IsHitTestVisible = false;
				m_onText = (_, _) => InvalidateVisual();
				m_onSize = (_, _) => InvalidateVisual();
				m_onFocus = (_, _) => InvalidateVisual();
				m_onScroll = (_, _) => InvalidateVisual();

				control.TextChanged += m_onText;
				control.SizeChanged += m_onSize;
				control.GotKeyboardFocus += m_onFocus;
				control.LostKeyboardFocus += m_onFocus;
				// Scrolling moves the text under the adorner, so a redraw is needed.
				control.AddHandler(ScrollViewer.ScrollChangedEvent, m_onScroll);
			}

			public void Update(string term, int currentOccurrence)
			{
				m_term = term ?? "";
				m_currentOccurrence = currentOccurrence;
				InvalidateVisual();
			}

			protected override void OnRender(DrawingContext dc)
			{
				// Highlights hide while focus is inside the control, so they don't cover editing.
				if (m_term.Length is 0 || m_control.IsKeyboardFocusWithin)
					return;

				// Clipping to the control's own bounds keeps scrolled-out matches from being drawn
				// over neighbouring controls.
				dc.PushClip(new RectangleGeometry(new Rect(m_control.RenderSize)));
				// Any other TextBoxBase type gets nothing drawn.
				if (m_control is TextBox textBox)
					RenderTextBox(dc, textBox);
				else if (m_control is RichTextBox richTextBox)
					RenderRichTextBox(dc, richTextBox);
				dc.Pop();
			}

			private void RenderTextBox(DrawingContext dc, TextBox tb)
			{
				string text = tb.Text ?? "";
				// The counter rises once per match, so the match whose index equals
				// m_currentOccurrence gets the current brush.
				int occurrence = 0;

				foreach (var (idx, length) in Matches(text, m_term))
				{
					var brush = ColourOf(occurrence++);
					// Each character is painted from its own leading and trailing edge rects, so
					// matches that wrap across lines stay correct.
					for (int i = idx; i < idx + length && i < text.Length; i++)
					{
						DrawChar(dc, brush,
							tb.GetRectFromCharacterIndex(i),
							tb.GetRectFromCharacterIndex(i, true));
					}
				}
			}

			private Brush ColourOf(int occurrence) =>
				occurrence == m_currentOccurrence ? s_current : s_match;

			private void RenderRichTextBox(DrawingContext dc, RichTextBox rtb)
			{
				// Build the control's own character stream by walking its text runs, so string offsets
				// can be mapped back to TextPointers.
				var runs = new System.Collections.Generic.List<(int Offset, TextPointer Start)>();
				var buffer = new System.Text.StringBuilder();

				// GetNextContextPosition returns null at the end of the content, which ends the
				// walk.
				for (var pointer = rtb.Document.ContentStart; pointer is not null; )
				{
					if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
					{
						string run = pointer.GetTextInRun(LogicalDirection.Forward);
						// Records where this run's text starts in the combined string.
						runs.Add((buffer.Length, pointer));
						buffer.Append(run);
						pointer = pointer.GetPositionAtOffset(run.Length);
					}
					else
					{
						pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
					}
				}

				// Runs are joined with no separator, so one match may span adjacent runs or
				// paragraphs.
				string text = buffer.ToString();
				int occurrence = 0;

				foreach (var (idx, length) in Matches(text, m_term))
				{
					var brush = ColourOf(occurrence++);
					for (int i = idx; i < idx + length && i < text.Length; i++)
					{
						var start = OffsetToPointer(runs, i);
						// The position after the character supplies its trailing edge; when there
						// is none, the start position's backward rect is used.
						var end = OffsetToPointer(runs, i + 1);
						if (start is null)
							continue;

						DrawChar(dc, brush,
							start.GetCharacterRect(LogicalDirection.Forward),
							(end ?? start).GetCharacterRect(LogicalDirection.Backward));
					}
				}
			}

			/// <summary>
			/// Scans backward for the last run starting at or before the offset. Example: runs at 0
			/// ("Hello") and 5 ("World"), offset 7 picks the second run and moves 2 symbols into
			/// it. With an empty list it returns null.
			/// </summary>
			private static TextPointer OffsetToPointer(
				System.Collections.Generic.List<(int Offset, TextPointer Start)> runs, int offset)
			{
				for (int i = runs.Count - 1; i >= 0; i--)
				{
					if (runs[i].Offset <= offset)
						return runs[i].Start.GetPositionAtOffset(offset - runs[i].Offset, LogicalDirection.Forward);
				}

				return null;
			}

			/// <summary>
			/// Fills a character's cell between its leading and trailing edges. Min/Max keeps the cell
			/// right whichever edge lies further left; nothing is drawn when the cell has no width.
			/// </summary>
			private static void DrawChar(DrawingContext dc, Brush brush, Rect lead, Rect trail)
			{
				if (lead.IsEmpty)
					return;

				// An empty trailing rect makes the width zero, so that character is skipped.
				double left = trail.IsEmpty ? lead.X : Math.Min(lead.X, trail.X);
				double width = (trail.IsEmpty ? lead.X : Math.Max(lead.X, trail.X)) - left;
				if (width <= 0 || double.IsNaN(width) || double.IsNaN(lead.Y))
					return;

				dc.DrawRectangle(brush, null, new Rect(left, lead.Y, width, lead.Height));
			}

			// Case-insensitively.
			private static System.Collections.Generic.IEnumerable<(int Index, int Length)> Matches(string text, string term)
			{
				// Each search resumes after the previous match, so matches never overlap; for
				// example, "aaa" with term "aa" yields only index 0.
				for (int idx = 0; (idx = text.IndexOf(term, idx, StringComparison.CurrentCultureIgnoreCase)) >= 0; idx += term.Length)
					yield return (idx, term.Length);
			}

			/// <summary>
			/// Removes exactly the handlers the constructor added, so the control no longer holds
			/// the adorner through its events.
			/// </summary>
			public void Dispose()
			{
				m_control.TextChanged -= m_onText;
				m_control.SizeChanged -= m_onSize;
				m_control.GotKeyboardFocus -= m_onFocus;
				m_control.LostKeyboardFocus -= m_onFocus;
				m_control.RemoveHandler(ScrollViewer.ScrollChangedEvent, m_onScroll);
			}
		}
	}

	public static class SearchHighlightColours
	{
		/// <summary>
		/// Frozen brushes cannot be changed, which lets the static instances be shared by every
		/// adorner and across threads.
		/// </summary>
		private static Brush Frozen(Color colour)
		{
			var brush = new SolidColorBrush(colour);
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// The current-match colour has a higher alpha than the plain match colour, so it stands
		/// out when drawn over the same text.
		/// </summary>
		public static readonly Color MatchColor = Color.FromArgb(0x80, 0xFF, 0xD5, 0x4F);
		public static readonly Color CurrentMatchColor = Color.FromArgb(0xCC, 0xFF, 0x98, 0x00);

		public static readonly Brush Match = Frozen(MatchColor);
		public static readonly Brush CurrentMatch = Frozen(CurrentMatchColor);
	}

	/// <summary>
	/// Fixed colours for active and inactive selection, each with a matching frozen brush built the
	/// same way as the search colours.
	/// </summary>
	public static class SelectionColours
	{
		private static Brush Frozen(Color colour)
		{
			var brush = new SolidColorBrush(colour);
			brush.Freeze();
			return brush;
		}

		public static readonly Color SelectedColor = Color.FromRgb(0xBB, 0xDE, 0xFB);
		public static readonly Color SelectedAccentColor = Color.FromRgb(0x19, 0x76, 0xD2);
		public static readonly Color InactiveSelectedColor = Color.FromRgb(0xD3, 0xE2, 0xEF);
		public static readonly Color InactiveSelectedAccentColor = Color.FromRgb(0x60, 0x7D, 0x8B);

		public static readonly Brush Selected = Frozen(SelectedColor);
		public static readonly Brush SelectedAccent = Frozen(SelectedAccentColor);
		public static readonly Brush InactiveSelected = Frozen(InactiveSelectedColor);
		public static readonly Brush InactiveSelectedAccent = Frozen(InactiveSelectedAccentColor);
	}
}
