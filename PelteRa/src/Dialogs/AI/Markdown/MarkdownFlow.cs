using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelteRa.ViewModels.Dialogs.AI.Markdown;
using MdListItem = PelteRa.ViewModels.Dialogs.AI.Markdown.MdListItem;
using MdParagraph = PelteRa.ViewModels.Dialogs.AI.Markdown.MdParagraph;
using MdInline = PelteRa.ViewModels.Dialogs.AI.Markdown.MdInline;

namespace PelteRa.Dialogs.AI.Markdown
{
	/// <summary>
	/// Renders the Markdown that the model — and user — writes inside a
	/// chat bubble.
	///
	/// The AST produced by <see cref="MarkdownParser"/> becomes a
	/// FlowDocument assigned to a read-only RichTextBox.
	/// </summary>
	public static class MarkdownFlow
	{
		/// <summary>
		/// Attached property: the Markdown to render. Set on a RichTextBox
		/// inside the chat bubble template.
		/// </summary>
		public static readonly DependencyProperty MarkdownProperty =
			DependencyProperty.RegisterAttached(
				"Markdown",
				typeof(string),
				typeof(MarkdownFlow),
				new PropertyMetadata(null, OnMarkdownChanged));

		public static void SetMarkdown(DependencyObject o, string value)
		{
			o.SetValue(MarkdownProperty, value);
		}

		public static string GetMarkdown(DependencyObject o)
		{
			return (string)o.GetValue(MarkdownProperty);
		}

		private static void OnMarkdownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is RichTextBox rtb)
			{
				rtb.Document = Build(e.NewValue as string);
			}
		}

		#region Visual defaults

		private static readonly FontFamily MonoFont = new FontFamily("Consolas");
		private static readonly Brush CodeBg = new SolidColorBrush(Color.FromRgb(0xEA, 0xEA, 0xEA));
		private static readonly Brush InlineCodeBg = new SolidColorBrush(Color.FromRgb(0xF2, 0xEC, 0xEE));
		private static readonly Brush InlineCodeFg = new SolidColorBrush(Color.FromRgb(0xA6, 0x1B, 0x29));
		private static readonly Brush Quote = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
		private static readonly Brush QuoteBar = new SolidColorBrush(Color.FromRgb(0xBB, 0xBB, 0xBB));
		private static readonly Brush Rule = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
		private static readonly Brush HeaderBg = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0));
		private static readonly Brush CellBorder = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
		private static readonly Brush LinkBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x66, 0xCC));

		static MarkdownFlow()
		{
			CodeBg.Freeze();
			Quote.Freeze();
			QuoteBar.Freeze();
			Rule.Freeze();
			HeaderBg.Freeze();
			CellBorder.Freeze();
			LinkBrush.Freeze();
			InlineCodeBg.Freeze();
			InlineCodeFg.Freeze();
		}

		#endregion

		#region Document

		private static FlowDocument Build(string markdown)
		{
			var doc = new FlowDocument
			{
				FontFamily = new FontFamily("Segoe UI"),
				FontSize = 13.0,
				PagePadding = new Thickness(0),
			};

			// Null or empty input still goes through the parser here, unlike BuildBlocks, so every
			// change of the property yields a fresh document, even an empty one.
			var blocks = MarkdownParser.Parse(markdown);
			foreach (MdBlock block in blocks)
			{
				doc.Blocks.Add(ToBlock(block));
			}
			return doc;
		}

		/// <summary>
		/// The same rendering, returned as loose blocks for a caller that
		/// owns its own container. Empty input yields no blocks.
		/// </summary>
		public static List<Block> BuildBlocks(string markdown)
		{
			var result = new List<Block>();
			if (string.IsNullOrEmpty(markdown))
			{
				return result;
			}

			var blocks = MarkdownParser.Parse(markdown);
			foreach (MdBlock block in blocks)
			{
				result.Add(ToBlock(block));
			}
			return result;
		}

		private static Block ToBlock(MdBlock block)
		{
			switch (block)
			{
				case MdHeading h:
					var heading = new Paragraph
					{
						FontWeight = FontWeights.Bold,
						Margin = new Thickness(0, 12, 0, 4),
					};
					heading.FontSize = h.Level switch { 1 => 18, 2 => 16, 3 => 14.5, _ => 13.5 };
					heading.Inlines.AddRange(ToInlines(h.Inlines));
					return heading;

				case MdCode c:
					var code = new Paragraph
					{
						FontFamily = MonoFont,
						FontSize = 12.0,
						Background = CodeBg,
						Padding = new Thickness(8),
						Margin = new Thickness(0, 6, 0, 6),
						LineHeight = 16.0,
					};
					// CRLF is folded to LF first, otherwise each line would keep a trailing
					// carriage return. Null text gives one empty line.
					string[] lines = (c.Text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
					for (int i = 0; i < lines.Length; i++)
					{
						code.Inlines.Add(new Run(lines[i]));
						// Breaks go only between lines, so there is no trailing blank line inside
						// the block.
						if (i < lines.Length - 1)
						{
							code.Inlines.Add(new LineBreak());
						}
					}
					return code;

				case MdList l:
					var list = new Section { Margin = new Thickness(0, 4, 0, 6) };
					// Maps each indent level to the last number used at that level, so numbering
					// restarts per nesting depth. Example: items at levels 0,1,1,0 with ordered
					// markers number 1, 1, 2, 2.
					var seen = new Dictionary<int, int>();
					foreach (MdListItem item in l.Items)
					{
						// Losing a level has to forget the indent's
						// numbering, or a later number continues a list
						// that has since ended.
						foreach (int level in seen.Keys.Where(k => k > item.Level).ToList())
						{
							seen.Remove(level);
						}
						string marker;
						if (item.Ordered)
						{
							// A missing level leaves n at zero, so the first ordered item at a
							// level gets 1.
							seen.TryGetValue(item.Level, out int n);
							seen[item.Level] = ++n;
							marker = $"{n}. ";
						}
						else
						{
							// A bullet at this level ends any numbered run there, so a later
							// ordered item starts again at 1.
							seen.Remove(item.Level);
							marker = "•  ";
						}

						var para = new Paragraph
						{
							Margin = new Thickness(14 + (item.Level * 18), 2, 0, 2),
							LineHeight = 18.0,
						};
						if (item.Checked != null)
						{
							// GFM task item: a checkbox stands in for
							// the bullet, with the label kept beside it.
							para.Inlines.Add(TaskCheckBox(item.Checked.Value));
						}
						else
						{
							para.Inlines.Add(new Run(marker));
						}
						para.Inlines.AddRange(ToInlines(item.Inlines));
						list.Blocks.Add(para);
					}
					return list;

				case MdQuote q:
					var quote = new Paragraph
					{
						Foreground = Quote,
						BorderBrush = QuoteBar,
						BorderThickness = new Thickness(3, 0, 0, 0),
						Padding = new Thickness(8, 2, 0, 2),
						Margin = new Thickness(0, 6, 0, 8),
						LineHeight = 18.0,
					};
					quote.Inlines.AddRange(ToInlines(q.Inlines));
					return quote;

				case MdRule _:
					return new BlockUIContainer(new Border
					{
						Height = 1,
						Background = Rule,
						Margin = new Thickness(0, 6, 0, 6),
					});

				case MdTable t:
					return BuildTable(t);

				case MdParagraph p:
					var paragraph = new Paragraph
					{
						Margin = new Thickness(0, 3, 0, 6),
						LineHeight = 18.0,
					};
					paragraph.Inlines.AddRange(ToInlines(p.Inlines));
					return paragraph;
			}
			return new Paragraph();
		}

		private static Table BuildTable(MdTable t)
		{
			// Column count is the widest of the header and every body row, so a ragged row never
			// indexes past the table's columns. With no body rows, Max would throw on the empty
			// sequence, hence the zero.
			var cols = Math.Max(t.Header.Cells.Count,
				t.Rows.Count == 0 ? 0 : t.Rows.Max(r => r.Cells.Count));
			// At least one column, so a table whose header and rows are all empty still builds.
			cols = Math.Max(cols, 1);

			var table = new Table
			{
				Margin = new Thickness(0, 4, 0, 4),
				CellSpacing = 0,
			};
			for (int i = 0; i < cols; i++)
			{
				table.Columns.Add(new TableColumn());
			}

			var group = new TableRowGroup();
			table.RowGroups.Add(group);

			group.Rows.Add(BuildRow(t.Header, cols, header: true));
			foreach (MdTableRow row in t.Rows)
			{
				group.Rows.Add(BuildRow(row, cols, header: false));
			}
			return table;
		}

		private static TableRow BuildRow(MdTableRow row, int cols, bool header)
		{
			var tr = new TableRow();
			if (header)
			{
				tr.Background = HeaderBg;
			}
			for (int c = 0; c < cols; c++)
			{
				var para = new Paragraph { Margin = new Thickness(0) };
				if (header)
				{
					para.FontWeight = FontWeights.Bold;
				}
				// Short rows are padded with empty cells so every row spans the same column count
				// and the borders line up.
				if (c < row.Cells.Count)
				{
					para.Inlines.AddRange(ToInlines(row.Cells[c].Inlines));
				}

				tr.Cells.Add(new TableCell(para)
				{
					BorderBrush = CellBorder,
					BorderThickness = new Thickness(0.5),
					Padding = new Thickness(5, 2, 5, 2),
				});
			}
			return tr;
		}

		/// <summary>
		/// An emphasis run's children, or its own text when there are no
		/// children (a plain run is therefore its own single child).
		/// </summary>
		private static IEnumerable<Inline> ChildInlines(MdInline run)
		{
			// A node with children renders them and ignores its own Text; Text is used only for
			// leaves.
			if (run.Children is { Count: > 0 } children)
			{
				return ToInlines(children);
			}
			return new Inline[] { new Run(run.Text) };
		}

		private static IEnumerable<Inline> ToInlines(IReadOnlyList<MdInline> inlines)
		{
			foreach (MdInline run in inlines)
			{
				switch (run.Kind)
				{
					// Spans, not flat runs: `**bold *with italic* inside**`
					// keeps both emphases, which is the whole point of the
					// nested AST.
					case MdInlineKind.Bold:
						{
							var b = new Bold();
							b.Inlines.AddRange(ChildInlines(run));
							yield return b;
							break;
						}
					case MdInlineKind.Italic:
						{
							var i = new Italic();
							i.Inlines.AddRange(ChildInlines(run));
							yield return i;
							break;
						}
					case MdInlineKind.BoldItalic:
						// Italic wrapped in Bold rather than two flags on one run, so nested
						// children keep both emphases.
						var italic = new Italic();
						italic.Inlines.AddRange(ChildInlines(run));
						yield return new Bold(italic);
						break;
					case MdInlineKind.Strike:
						{
							var s = new Span { TextDecorations = TextDecorations.Strikethrough };
							s.Inlines.AddRange(ChildInlines(run));
							yield return s;
							break;
						}
					case MdInlineKind.Code:
						// Padded with hair spaces so the tinted run doesn't
						// butt against adjacent prose.
						yield return new Run("\u200A" + run.Text + "\u200A")
						{
							FontFamily = MonoFont,
							Background = InlineCodeBg,
							Foreground = InlineCodeFg,
						};
						break;
					case MdInlineKind.Link:
						yield return Link(run.Text, run.Url);
						break;
					case MdInlineKind.Image:
						yield return ImageInline(run.Text, run.Url);
						break;
					default:
						yield return new Run(run.Text);
						break;
				}
			}
		}

		/// <summary>
		/// A non-focusable CheckBox showing the task item's state.
		/// </summary>
		private static Inline TaskCheckBox(bool ticked)
		{
			var box = new CheckBox
			{
				IsChecked = ticked,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 6, 0),
				Focusable = false,
			};
			return new InlineUIContainer(box) { BaselineAlignment = BaselineAlignment.Center };
		}

		/// <summary>
		/// Data URI or local path rendered inline. Anything else is left
		/// to its alt text as a link, so rendering never reaches out to
		/// the network on its own.
		/// </summary>
		private static Inline ImageInline(string alt, string url)
		{
			var image = TryLoadImage(url, alt);
			if (image != null)
			{
				return image;
			}
			return Link($"🖼 {(string.IsNullOrEmpty(alt) ? "image" : alt)}", url);
		}

		private static Inline TryLoadImage(string url, string alt)
		{
			if (string.IsNullOrWhiteSpace(url))
			{
				return null;
			}
			try
			{
				var bmp = new System.Windows.Media.Imaging.BitmapImage();
				bmp.BeginInit();
				// OnLoad reads the whole image during EndInit, so the stream or file is not needed
				// afterwards and the frozen bitmap can be shared.
				bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
				if (url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
				{
					int comma = url.IndexOf(',');
					// Only base64 data URIs are decoded; any other encoding falls back to the
					// alt-text link.
					if (comma < 0 || !url.Substring(0, comma).Contains("base64"))
					{
						return null;
					}
					// Invalid base64 throws here and ends in the catch, giving the alt-text link.
					bmp.StreamSource = new MemoryStream(Convert.FromBase64String(url.Substring(comma + 1)));
				}
				else
				{
					Uri uri = null;
					// Absolute file URIs are accepted only when they are not UNC and resolve to a
					// local drive; other absolute schemes such as http fall through to null, so no
					// network fetch happens.
					if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile)
					{
						if (!u.IsUnc && IsLocalPath(u.LocalPath))
						{
							uri = u;
						}
					}
					else if (IsLocalPath(url) && File.Exists(url))
					{
						uri = new Uri(Path.GetFullPath(url));
					}
					if (uri == null)
					{
						return null;
					}
					bmp.UriSource = uri;
				}
				bmp.EndInit();
				bmp.Freeze();

				var image = new Image
				{
					Source = bmp,
					Stretch = System.Windows.Media.Stretch.Uniform,
					// Capped so one million-pixel screenshot can't swallow
					// the transcript; it scales down rather than being cut.
					MaxWidth = Math.Min(bmp.PixelWidth, 360),
					MaxHeight = 360,
					ToolTip = string.IsNullOrEmpty(alt) ? url : alt,
				};
				return new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Bottom };
			}
			catch
			{
				// Any load or decode failure, including a missing file, is absorbed so one bad
				// image cannot break the rest of the message.
				return null;                            // malformed → alt-text link
			}
		}

		/// <summary>
		/// True when the path resolves to a local drive rather than a
		/// network share or device path.
		/// </summary>
		private static bool IsLocalPath(string path)
		{
			// GetFullPath can throw on an invalid path; callers reach this inside TryLoadImage's
			// try, so that becomes the fallback link.
			string full = Path.GetFullPath(path);
			// Both slash forms are checked because the full path of a share can start with either.
			return !full.StartsWith(@"\\", StringComparison.Ordinal)
				&& !full.StartsWith("//", StringComparison.Ordinal);
		}

		/// <summary>
		/// http/https only: on a hyperlink a Markdown <c>javascript:</c> or
		/// <c>file:</c> URL would hand the launch shell something it will
		/// happily execute.
		/// </summary>
		private static Inline Link(string text, string url)
		{
			// An empty label shows the URL itself so the link is never invisible.
			var run = new Run(string.IsNullOrEmpty(text) ? (url ?? string.Empty) : text);
			// The scheme check is made on the parsed Uri, so case differences in the scheme do not
			// let another scheme through.
			if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
			{
				// Not every scheme a Uri accepts — only the web ones.
				var h = new Hyperlink(run) { NavigateUri = uri };
				h.Foreground = LinkBrush;
				h.ToolTip = url;
				h.RequestNavigate += OnRequestNavigate;
				return h;
			}
			// A rejected URL still looks like a link and shows its target in the tooltip, but it
			// cannot be clicked through.
			var unlinked = new Run(run.Text) { Foreground = LinkBrush };
			unlinked.ToolTip = url;
			return unlinked;
		}

		private static void OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			try
			{
				// UseShellExecute is required on .NET 8 to open a URL in the default browser;
				// without it Process.Start tries to run the URL as an executable.
				Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
			}
			catch
			{
				// A failed launch must not crash the chat.
			}
			// Marked handled so the RichTextBox does not try to navigate by itself.
			e.Handled = true;
		}

		#endregion
	}
}
