/*
 * Attached properties that make a RichTextBox show streamed text with a typing effect. Each Text
 * change queues the newly added characters, or resets everything when the new text does not extend
 * what was fed before. A DispatcherTimer then reveals a few characters per tick. Each character
 * becomes a Run that fades from FadeFrom to FadeTo and sits ahead of a blinking caret in the live
 * paragraph. After each tick, text up to the last safe blank line is rebuilt as markdown blocks.
 * Clearing IsActive flushes the queue and renders the whole text as markdown. All per-box state
 * lives in a private attached StreamState.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PelteRa.Dialogs.AI.Markdown;

public static class StreamingMarkdown
{
    static readonly Color FadeFrom = Color.FromRgb(0xC2, 0xC2, 0xC2);
    static readonly Color FadeTo = Color.FromRgb(0x20, 0x20, 0x20);
    static readonly Color CaretColor = Color.FromRgb(0x33, 0x66, 0xCC);
    /// <summary>
    /// At most 6 characters every 12 ms, so the reveal is capped near 500 characters per second.
    /// </summary>
    static readonly System.TimeSpan TickInterval = System.TimeSpan.FromMilliseconds(12);
    static readonly Duration FadeDuration = new Duration(System.TimeSpan.FromMilliseconds(280));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(StreamingMarkdown),
            new PropertyMetadata(null, OnTextChanged));

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(StreamingMarkdown),
            new PropertyMetadata(false, OnActiveChanged));

    /// <summary>
    /// Private per-box state, created lazily by GetState.
    /// </summary>
    static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(StreamState), typeof(StreamingMarkdown));

    public static void SetText(DependencyObject o, string value) => o.SetValue(TextProperty, value);
    public static string GetText(DependencyObject o) => (string)o.GetValue(TextProperty);
    public static void SetIsActive(DependencyObject o, bool value) => o.SetValue(IsActiveProperty, value);
    public static bool GetIsActive(DependencyObject o) => (bool)o.GetValue(IsActiveProperty);

    static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextBox rtb) return;
        var st = GetState(rtb);
        var full = e.NewValue as string ?? string.Empty;

        // Prefix case: if Fed is "Hel" and the new text is "Hello", only "lo" is queued. A shorter
        // or different text fails this test.
        if (full.Length >= st.Fed.Length && full.StartsWith(st.Fed, System.StringComparison.Ordinal))
        {
            for (int i = st.Fed.Length; i < full.Length; i++)
                st.Pending.Enqueue(full[i]);
        }
        else
        {
            // non-prefix change (regenerate / different message): rebuild from scratch
            Reset(rtb, st);
            foreach (var c in full)
                st.Pending.Enqueue(c);
        }
        // Fed records everything received, including characters that are still queued.
        st.Fed = full;
        EnsureTimer(rtb, st);
    }

    static void OnActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextBox rtb) return;
        var st = GetState(rtb);
        // Starting makes sure the box has a live paragraph, a caret and a running timer. The timer
        // starts only if characters are queued.
        if ((bool)e.NewValue)
        {
            EnsureLive(rtb, st);
            EnsureCaret(st);
            EnsureTimer(rtb, st);
        }
        else
        {
            // Streaming ended: stop revealing, then do a final markdown
            // render over the complete text.
            st.Timer?.Stop();
            // The leftover characters go straight into Revealed without fading, because the
            // document is replaced right after.
            while (st.Pending.Count > 0)
                st.Revealed.Append(st.Pending.Dequeue());
            // The caret is dropped along with the old document. A later activation creates a new
            // caret in a new live paragraph.
            st.Caret = null;
            RenderAllAsMarkdown(rtb, st.Fed);
        }
    }

    /// <summary>
    /// The first access also runs Reset, which replaces whatever Document the box had.
    /// </summary>
    static StreamState GetState(RichTextBox rtb)
    {
        if (rtb.GetValue(StateProperty) is StreamState st) return st;

        st = new StreamState();
        rtb.SetValue(StateProperty, st);
        Reset(rtb, st);
        return st;
    }

    static void Reset(RichTextBox rtb, StreamState st)
    {
        st.Pending.Clear();
        st.Revealed.Clear();
        st.CommittedLen = 0;
        st.Caret = null;
        rtb.Document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            PagePadding = new Thickness(0),
        };
        st.Live = new Paragraph { Margin = new Thickness(0, 3, 0, 6), LineHeight = 18 };
        rtb.Document.Blocks.Add(st.Live);
    }

    static void EnsureLive(RichTextBox rtb, StreamState st)
    {
        // After a final render, Live is no longer in the current document, so a fresh live
        // paragraph is appended.
        if (st.Live == null || !rtb.Document.Blocks.Contains(st.Live))
        {
            st.Live = new Paragraph { Margin = new Thickness(0, 3, 0, 6), LineHeight = 18 };
            rtb.Document.Blocks.Add(st.Live);
        }
    }

    static void EnsureTimer(RichTextBox rtb, StreamState st)
    {
        if (st.Pending.Count == 0) return;
        if (st.Timer == null)
        {
            // One timer per box, created lazily. Its handler captures this box and its state.
            st.Timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TickInterval };
            st.Timer.Tick += (_, _) => OnTick(rtb, st);
        }
        if (!st.Timer.IsEnabled) st.Timer.Start();
    }

    static void OnTick(RichTextBox rtb, StreamState st)
    {
        if (st.Pending.Count == 0)
        {
            st.Timer?.Stop();
            return;
        }

        EnsureLive(rtb, st);

        // Drain a few chars per tick when the backlog grows so a fast model
        // doesn't leave the UI visibly behind the stream.
        int take = System.Math.Max(1, System.Math.Min(6, st.Pending.Count / 6));
        // take is Pending/6, clamped to the range 1–6. For example, 5 queued gives 1, 20 gives 3
        // and 100 gives 6.
        for (int i = 0; i < take && st.Pending.Count > 0; i++)
        {
            char c = st.Pending.Dequeue();
            st.Revealed.Append(c);
            AppendFaded(st, c);
        }

        // TryCommit may discard the caret, so EnsureCaret runs afterward to put it back at the
        // end.
        TryCommit(rtb, st);
        EnsureCaret(st);

        if (st.Pending.Count == 0) st.Timer?.Stop();
    }

    /// <summary>
    /// Commit the raw text up to the last blank-line boundary (outside a code
    /// fence) by markdown-rendering it into stable blocks.
    /// </summary>
    static void TryCommit(RichTextBox rtb, StreamState st)
    {
        var revealed = st.Revealed.ToString();
        int boundary = LastSafeBoundary(revealed, st.CommittedLen);
        // -1, or a boundary not past CommittedLen, means no new complete block to commit.
        if (boundary <= st.CommittedLen) return;

        var committed = revealed[..boundary];
        var unstable = revealed[boundary..];
        st.CommittedLen = boundary;

        // The whole committed text is re-rendered on each commit, not only the new part. The faded
        // Runs are discarded, and the unstable tail is shown at the final colour with no fade.
        rtb.Document.Blocks.Clear();
        foreach (var b in MarkdownFlow.BuildBlocks(committed))
            rtb.Document.Blocks.Add(b);

        st.Live = new Paragraph { Margin = new Thickness(0, 3, 0, 6), LineHeight = 18 };
        if (unstable.Length > 0)
        {
            st.Live.Inlines.Add(new Run(unstable) { Foreground = new SolidColorBrush(FadeTo) });
        }
        rtb.Document.Blocks.Add(st.Live);
        st.Caret = null; // rebuilt on next EnsureCaret
    }

    /// <summary>Index just past the last blank-line boundary outside a fence, or -1.</summary>
    static int LastSafeBoundary(string s, int from)
    {
        int found = -1;
        int idx = 0;
        // Keeps the last qualifying "\n\n". For "a\n\nb\n\n" with from 0, the matches end at 3 and
        // 6, and 6 is returned.
        while ((idx = s.IndexOf("\n\n", idx, System.StringComparison.Ordinal)) >= 0)
        {
            int after = idx + 2;
            // An even count of ``` fences that end before the boundary means the boundary is not
            // inside an open code block.
            if (after > from && CountOccurrences(s, "```", after) % 2 == 0)
                found = after;
            idx = after;
        }
        return found;
    }

    static int CountOccurrences(string s, string sub, int upTo)
    {
        int count = 0, idx = 0;
        // Counts non-overlapping matches that end at or before upTo.
        while ((idx = s.IndexOf(sub, idx, System.StringComparison.Ordinal)) >= 0 && idx + sub.Length <= upTo)
        {
            count++;
            idx += sub.Length;
        }
        return count;
    }

    static void AppendFaded(StreamState st, char c)
    {
        if (st.Live == null) return;

        var brush = new SolidColorBrush(FadeFrom);
        var run = new Run(c.ToString()) { Foreground = brush };
        // Inserting before the caret keeps the caret last.
        if (st.Caret != null && st.Live.Inlines.Contains(st.Caret))
            st.Live.Inlines.InsertBefore(st.Caret, run);
        else
            st.Live.Inlines.Add(run);

        var anim = new ColorAnimation(FadeTo, FadeDuration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        // Each character gets its own brush and animation, so characters fade independently over
        // 280 ms.
        brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
    }

    static void EnsureCaret(StreamState st)
    {
        if (st.Live == null) return;

        if (st.Caret != null)
        {
            // An existing caret is moved to the end rather than recreated.
            if (st.Live.Inlines.Contains(st.Caret)) st.Live.Inlines.Remove(st.Caret);
            st.Live.Inlines.Add(st.Caret);
            return;
        }

        var brush = new SolidColorBrush(CaretColor);
        var caret = new Run("▌") { Foreground = brush, FontWeight = FontWeights.SemiBold };
        var blink = new DoubleAnimation(1, 0, new Duration(System.TimeSpan.FromMilliseconds(600)))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // Opacity runs from 1 to 0 over 600 ms and back, repeating forever.
        brush.BeginAnimation(Brush.OpacityProperty, blink);

        st.Caret = caret;
        st.Live.Inlines.Add(caret);
    }

    /// <summary>
    /// Builds a new document with the same font settings as Reset and replaces the box's document
    /// with it.
    /// </summary>
    static void RenderAllAsMarkdown(RichTextBox rtb, string text)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            PagePadding = new Thickness(0),
        };
        foreach (var b in MarkdownFlow.BuildBlocks(text))
            doc.Blocks.Add(b);
        rtb.Document = doc;
    }

    /// <summary>
    /// Pending holds received characters not yet shown. Revealed holds the shown ones, and
    /// CommittedLen is how much of Revealed is already rendered as markdown. Live holds the
    /// uncommitted tail and the caret.
    /// </summary>
    sealed class StreamState
    {
        public readonly Queue<char> Pending = new();
        public string Fed = string.Empty;
        public readonly StringBuilder Revealed = new();
        public int CommittedLen;
        public DispatcherTimer Timer;
        public Paragraph Live;
        public Run Caret;
    }
}
