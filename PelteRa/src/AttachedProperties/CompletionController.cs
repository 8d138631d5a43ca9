/*
 * Shows an AI-generated inline completion as grey ghost text after the caret of a TextBox or
 * RichTextBox. Text edits restart a debounce timer; when it fires, a suggestion is requested
 * through the DataContext's provider and the shared completion service, and a reply is kept only
 * if the caret and the prefix are unchanged. The suggestion is drawn by an adorner, optionally
 * revealed a few characters per reveal-timer tick while fading in. Typing that matches the ghost
 * trims it, Tab inserts all of it or its next word, and Escape, caret moves or focus loss clear
 * it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using PelteRa.Services.AI;
using PelteRa.ViewModels.Services.Documents;


namespace PelteRa.AttachedProperties
{
    /// <summary>
    /// Per-control inline completion behaviour: debounce, cancellation,
    /// ghost text display, fade-in and key handling (Tab accepts, Esc /
    /// typing dismisses).
    /// </summary>
    internal sealed class CompletionController
    {
        private readonly Control m_control;
        private readonly DispatcherTimer m_debounce;
        private readonly DispatcherTimer m_reveal;
        private readonly GhostTextAdorner m_adorner;

        /// <summary>
        /// Source for the in-flight request; replacing it cancels the earlier request so only the
        /// newest reply can be shown.
        /// </summary>
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Tracks whether the adorner is currently in the adorner layer, so it is added once and
        /// removed only when present.
        /// </summary>
        private bool m_adornerAttached;

        private string m_suggestion = string.Empty;
        /// <summary>
        /// Text before the caret at the moment the current suggestion applies; OnTextChanged
        /// compares new prefixes against it.
        /// </summary>
        private string m_anchorPrefix = string.Empty;
        /// <summary>
        /// Number of suggestion characters currently drawn; equals the suggestion length once fully
        /// revealed.
        /// </summary>
        private int m_revealed;
        private bool m_fadeIn = true;
        private bool m_tabAcceptsWord;
        private int m_minPrefixChars = 2;


        public CompletionController(Control control)
        {
            m_control = control;
            m_adorner = new GhostTextAdorner(control);

            // 350 ms is only the starting value; LoadSettings overwrites it from the stored
            // settings.
            m_debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            m_debounce.Tick += OnDebounceTick;

            // Roughly 70 ticks per second drive the character-by-character reveal in OnRevealTick.
            m_reveal = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(14) };
            m_reveal.Tick += OnRevealTick;

            control.PreviewKeyDown += OnPreviewKeyDown;
            control.GotKeyboardFocus += OnGotFocus;
            control.LostKeyboardFocus += OnLostFocus;

            if (control is TextBox textBox)
            {
                textBox.TextChanged += OnTextChanged;
                textBox.SelectionChanged += OnSelectionChanged;
            }
            else if (control is RichTextBox rich)
            {
                rich.TextChanged += OnTextChanged;
                rich.SelectionChanged += OnSelectionChanged;
            }

            // Settings are read here and again on every keyboard focus, so changes take effect the
            // next time the control is entered.
            LoadSettings();
        }

        /// <summary>
        /// Tears the controller down.
        /// </summary>
        public void Detach()
        {
            // Both timers are stopped and unhooked before the control events, so no tick can fire
            // against a detached controller.
            m_debounce.Stop();
            m_debounce.Tick -= OnDebounceTick;
            m_reveal.Stop();
            m_reveal.Tick -= OnRevealTick;
            m_cts?.Cancel();

            m_control.PreviewKeyDown -= OnPreviewKeyDown;
            m_control.GotKeyboardFocus -= OnGotFocus;
            m_control.LostKeyboardFocus -= OnLostFocus;

            if (m_control is TextBox textBox)
            {
                textBox.TextChanged -= OnTextChanged;
                textBox.SelectionChanged -= OnSelectionChanged;
            }
            else if (m_control is RichTextBox rich)
            {
                rich.TextChanged -= OnTextChanged;
                rich.SelectionChanged -= OnSelectionChanged;
            }

            // Removes the adorner from the layer if it is still attached.
            ClearSuggestion();
        }

        private void LoadSettings()
        {
            var settings = InlineCompletionSettings.Load();
            m_fadeIn = settings.FadeIn;
            m_tabAcceptsWord = settings.TabAcceptsWord;
            // A negative minimum is clamped to 0, which lets any prefix, even an empty one,
            // request a completion.
            m_minPrefixChars = Math.Max(0, settings.MinPrefixChars);
            // A zero or negative DebounceMs falls back to 350 ms.
            m_debounce.Interval = TimeSpan.FromMilliseconds(settings.DebounceMs > 0 ? settings.DebounceMs : 350);
        }

        private void OnGotFocus(object sender, System.EventArgs e)
        {
            LoadSettings();
        }

        private void OnTextChanged(object sender, System.EventArgs e)
        {
            // When the typed text extends what's already shown, trim the
            // ghost instead of flickering it off and on.
            string prefix = this.GetPrefix();
            // Example: anchor "hel" with ghost "lo world"; typing "l" gives prefix "hell", typed
            // "l", ghost "o world" and anchor "hell".
            bool typedIntoSuggestion = m_suggestion.Length > 0
                && this.IsCaretAtEnd()
                && prefix.StartsWith(m_anchorPrefix, StringComparison.Ordinal);

            if (typedIntoSuggestion)
            {
                // Everything typed since the anchor is matched at once, so a paste that still
                // matches the ghost also trims it.
                string typed = prefix.Substring(m_anchorPrefix.Length);
                if (typed.Length > 0 && m_suggestion.StartsWith(typed, StringComparison.Ordinal))
                {
                    m_suggestion = m_suggestion.Substring(typed.Length);
                    m_anchorPrefix = prefix;
                    // Typing the whole ghost leaves nothing to show, so the suggestion ends
                    // without scheduling a new request.
                    if (m_suggestion.Length == 0)
                    {
                        this.ClearSuggestion();
                        return;
                    }

                    // The revealed count shrinks by the same amount, so the part not yet shown
                    // stays unshown and the reveal timer resumes from there.
                    m_revealed = Math.Max(0, m_revealed - typed.Length);
                    this.RenderGhost();
                    if (m_revealed < m_suggestion.Length)
                    {
                        m_reveal.Stop();
                        m_reveal.Start();
                    }
                    return;
                }
            }

            // Any edit that does not extend the ghost discards it and waits for a fresh debounce
            // period.
            this.ClearSuggestion();
            this.Restart();
        }

        private void OnSelectionChanged(object sender, System.EventArgs e)
        {
            // Moving the caret away from the end invalidates the ghost; moves that keep it at the
            // end leave it alone.
            if (m_suggestion.Length > 0 && !this.IsCaretAtEnd())
            {
                ClearSuggestion();
            }
        }

        private void OnLostFocus(object sender, System.EventArgs e)
        {
            m_debounce.Stop();
            m_cts?.Cancel();
            ClearSuggestion();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Without a visible suggestion, Tab and Escape reach the control unchanged.
            if (m_suggestion.Length == 0)
            {
                return;
            }

            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (m_tabAcceptsWord)
                {
                    // The ghost is not cleared first, so the insertion is handled by OnTextChanged
                    // as typing into the suggestion and trims off the accepted word.
                    this.InsertAtCaret(m_suggestion.Substring(0, NextWordEnd(m_suggestion)));
                }
                else
                {
                    string all = m_suggestion;
                    // Clearing before inserting makes the resulting text change count as an
                    // ordinary edit, which restarts the debounce.
                    this.ClearSuggestion();
                    this.InsertAtCaret(all);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                this.ClearSuggestion();
                e.Handled = true;
            }
        }

        private void Restart()
        {
            m_debounce.Stop();
            m_debounce.Start();
        }

        /// <summary>
        /// Exceptions are caught here because an async void handler has no caller to receive them.
        /// </summary>
        private async void OnDebounceTick(object sender, System.EventArgs e)
        {
            m_debounce.Stop();
            try
            {
                await this.RequestAsync();
            }
            catch (OperationCanceledException)
            {
                // superseded
            }
            catch
            {
                // inline completion is best-effort; never surface errors while typing
            }
        }

        private async Task RequestAsync()
        {
            // Completions are requested only for a focused control with the caret at the end and
            // no selection.
            if (!m_control.IsKeyboardFocusWithin || !this.IsCaretAtEnd())
            {
                return;
            }

            if (m_control.DataContext is not IInlineCompletionContextProvider provider
                || !provider.SupportsInlineCompletion)
            {
                return;
            }

            var service = InlineCompletionService.Shared;
            if (!service.IsAvailable)
            {
                return;
            }

            string prefix = this.GetPrefix();
            // Leading whitespace does not count toward the minimum; with a minimum of 2, "   a" is
            // too short but "ab" qualifies.
            if (prefix.TrimStart().Length < m_minPrefixChars)
            {
                return;
            }

            InlineCompletionContext context = provider.BuildCompletionContext(prefix);
            if (context == null)
            {
                return;
            }

            // The previous request is cancelled before the new token is stored, so an older reply
            // fails its cancellation check below.
            m_cts?.Cancel();
            var cts = new CancellationTokenSource();
            m_cts = cts;

            string suggestion = await service.SuggestAsync(context, cts.Token);
            if (cts.IsCancellationRequested || string.IsNullOrEmpty(suggestion))
            {
                return;
            }

            // The user may have typed while the request was in flight.
            if (!this.IsCaretAtEnd() || this.GetPrefix() != prefix)
            {
                return;
            }

            m_suggestion = suggestion;
            m_anchorPrefix = prefix;
            this.BeginSuggestion();
        }

        private void BeginSuggestion()
        {
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(m_control);
            // With no adorner layer above the control, the suggestion stays stored but nothing is
            // drawn.
            if (layer == null)
            {
                return;
            }

            if (!m_adornerAttached)
            {
                layer.Add(m_adorner);
                m_adornerAttached = true;
            }

            if (m_fadeIn)
            {
                // Fade-in starts from zero revealed characters; the opacity animation and the
                // reveal timer run side by side.
                m_revealed = 0;
                this.RenderGhost();
                m_adorner.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

                m_reveal.Stop();
                m_reveal.Start();
            }
            else
            {
                m_reveal.Stop();
                // Passing null removes any running opacity animation so the ghost appears at full
                // opacity at once.
                m_adorner.BeginAnimation(UIElement.OpacityProperty, null);
                m_revealed = m_suggestion.Length;
                this.RenderGhost();
            }
        }

        /// <summary>
        /// End of the next word: skips leading whitespace and the word
        /// itself, consuming the whitespace after it.
        /// </summary>
        private static int NextWordEnd(string s)
        {
            // Example: "  foo bar" skips two spaces, "foo" and one space, returning 6, so Tab
            // accepts "  foo ". i stays 0 only for an empty string, which returns 0.
            int i = 0;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            return i == 0 ? s.Length : i;
        }

        private void OnRevealTick(object sender, System.EventArgs e)
        {
            // The reveal can already be complete when the timer restarts after a trim.
            if (m_revealed >= m_suggestion.Length)
            {
                m_reveal.Stop();
                return;
            }

            // Reveal about a 24th of the suggestion per tick, at least one
            // character.
            int step = Math.Max(1, m_suggestion.Length / 24);
            // Example: a 100-character suggestion advances 4 characters per tick, about 25 ticks
            // or 350 ms; anything under 48 characters advances 1 per tick.
            m_revealed = Math.Min(m_suggestion.Length, m_revealed + step);
            this.RenderGhost();

            if (m_revealed >= m_suggestion.Length)
            {
                m_reveal.Stop();
            }
        }

        private void RenderGhost()
        {
            // The count is clamped because m_revealed can exceed the suggestion length after
            // trimming.
            int count = Math.Min(m_revealed, m_suggestion.Length);
            // The caret rectangle is read on every render so the ghost follows the caret position
            // after each edit.
            m_adorner.Update(m_suggestion.Substring(0, count), this.GetCaretRect());
        }

        private void ClearSuggestion()
        {
            m_reveal.Stop();
            m_revealed = 0;
            m_suggestion = string.Empty;
            m_anchorPrefix = string.Empty;

            if (m_adornerAttached)
            {
                // The opacity animation is removed before the adorner leaves the layer, so the
                // next suggestion starts without it.
                m_adorner.BeginAnimation(UIElement.OpacityProperty, null);
                AdornerLayer.GetAdornerLayer(m_control)?.Remove(m_adorner);
                m_adornerAttached = false;
            }
        }

        private bool IsCaretAtEnd()
        {
            // Any other control type never counts as at the end, which blocks all requests for it.
            return m_control switch
            {
                TextBox tb => tb.SelectionLength == 0 && tb.CaretIndex == (tb.Text ?? string.Empty).Length,
                RichTextBox rtb => rtb.Selection.IsEmpty
                    && rtb.CaretPosition.GetOffsetToPosition(rtb.Document.ContentEnd) <= 2,
                _ => false
            };
        }

        private string GetPrefix()
        {
            return m_control switch
            {
                TextBox tb => (tb.Text ?? string.Empty).Substring(
                    0, Math.Min(tb.CaretIndex, (tb.Text ?? string.Empty).Length)),
                RichTextBox rtb => new TextRange(rtb.Document.ContentStart, rtb.CaretPosition).Text,
                _ => string.Empty
            };
        }

        private Rect GetCaretRect()
        {
            return m_control switch
            {
                TextBox tb => tb.GetRectFromCharacterIndex(tb.CaretIndex),
                RichTextBox rtb => rtb.CaretPosition.GetCharacterRect(LogicalDirection.Forward),
                _ => Rect.Empty
            };
        }

        /// <summary>
        /// Inserts accepted text at the caret and leaves it there.
        /// </summary>
        private void InsertAtCaret(string text)
        {
            switch (m_control)
            {
                case TextBox tb:
                    int index = tb.CaretIndex;
                    // Handlers are detached so the events raised while Text is replaced and the
                    // caret is moved are not handled; OnTextChanged then runs once against the
                    // final text and caret.
                    tb.TextChanged -= OnTextChanged;
                    tb.SelectionChanged -= OnSelectionChanged;
                    tb.Text = (tb.Text ?? string.Empty).Insert(index, text);
                    tb.CaretIndex = index + text.Length;
                    tb.TextChanged += OnTextChanged;
                    tb.SelectionChanged += OnSelectionChanged;
                    this.OnTextChanged(tb, EventArgs.Empty);
                    break;

                case RichTextBox rtb:
                    TextPointer caret = rtb.CaretPosition;
                    // The RichTextBox handlers stay attached, so its TextChanged event drives the
                    // same trim or restart logic.
                    caret.InsertTextInRun(text);
                    // If no position exists at that offset, the caret is left where it is.
                    rtb.CaretPosition = caret.GetPositionAtOffset(text.Length) ?? rtb.CaretPosition;
                    break;
            }
        }
    }


    /// <summary>
    /// Draws the inline suggestion as ghost text next to the caret.
    /// Hit-test invisible; the controller keeps Tab/Escape on the host
    /// control, so this adorner never receives keyboard input.
    /// </summary>
    internal sealed class GhostTextAdorner : Adorner
    {
        private static readonly Brush GhostBrush;

        static GhostTextAdorner()
        {
            // A single frozen brush is shared by every adorner, and freezing makes it read-only.
            GhostBrush = new SolidColorBrush(Color.FromRgb(154, 154, 154));
            GhostBrush.Freeze();
        }

        private string m_text = string.Empty;
        private Rect m_caret = Rect.Empty;

        public GhostTextAdorner(UIElement adorned)
            : base(adorned)
        {
            // Mouse input passes through the ghost text to the control below it.
            this.IsHitTestVisible = false;
        }

        public void Update(string text, Rect caret)
        {
            m_text = text;
            m_caret = caret;
            this.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Nothing is drawn for empty text, an unknown caret position or an adorned element
            // that is not a Control.
            if (string.IsNullOrEmpty(m_text) || m_caret.IsEmpty
                || this.AdornedElement is not Control control)
            {
                return;
            }

            var formatted = new FormattedText(
                m_text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(control.FontFamily, control.FontStyle, control.FontWeight, control.FontStretch),
                control.FontSize,
                GhostBrush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // Clip suggestions that would run off the right edge.
            double availableWidth = control.ActualWidth - m_caret.X - 6;
            // Example: a 300-wide control with the caret at X 250 leaves 44, which becomes
            // MaxTextWidth; at X 280 only 14 remains, so no width limit is set.
            if (availableWidth > 24)
            {
                formatted.MaxTextWidth = availableWidth;
            }

            drawingContext.DrawText(formatted, new Point(m_caret.X, m_caret.Y));
        }
    }
}
