/*
 * Adds a hyperlink and image-editing context menu, hyperlink navigation and an insert-or-edit
 * hyperlink command to a RichTextBox. The behaviour is switched on through the
 * EnableAdvancedContextMenu attached property. Turning it on builds a tagged default menu when the
 * box has none, and re-evaluates that menu's item visibility from the current selection each time
 * it opens. The menu items and the routed command lead into shared insert, edit and remove
 * routines, which open dialogs and edit the document inside one change block. Each link keeps its
 * raw target string in Tag, and a click either opens a project document through the window's
 * WorkspaceVM or hands http, https and mailto addresses to the shell.
 */
namespace PelteRa.AttachedProperties
{
	using System;
	using System.Diagnostics;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Navigation;

	using PelteRa.Dialogs;
	using PelteRa.ViewModels;

	using Utilities.DotNet;

	/// <summary>
	/// Attached properties and commands for <see cref="RichTextBox" />.
	/// </summary>
	public static class RichTextBoxBehaviors
	{
		/// <summary>
		/// Inserts or edits a hyperlink.
		/// </summary>
		public static readonly RoutedUICommand InsertHyperlinkCommand = new RoutedUICommand(
			"Insert Hyperlink",
			"InsertHyperlinkCommand",
			typeof(RichTextBoxBehaviors));

		/// <summary>
		/// The enable advanced context menu property.
		/// </summary>
		public static readonly DependencyProperty EnableAdvancedContextMenuProperty =
			DependencyProperty.RegisterAttached(
				"EnableAdvancedContextMenu",
				typeof(bool),
				typeof(RichTextBoxBehaviors),
				new PropertyMetadata(false, OnEnableAdvancedContextMenuChanged));

		/// <summary>
		/// The image properties command tag.
		/// </summary>
		private static readonly object IMAGE_PROPERTIES_TAG = new object();

		/// <summary>
		/// Registers the command once for every RichTextBox, so a focused box can run
		/// InsertHyperlinkCommand without a per-instance binding; whether it may run still depends
		/// on OnInsertHyperlinkCommandCanExecute.
		/// </summary>
		static RichTextBoxBehaviors()
		{
			CommandManager.RegisterClassCommandBinding(
				typeof(RichTextBox),
				new CommandBinding(
					InsertHyperlinkCommand,
					OnInsertHyperlinkCommandExecuted,
					OnInsertHyperlinkCommandCanExecute));
		}

		/// <summary>
		/// Determines whether the advanced context menu is enabled.
		/// </summary>
		public static bool GetEnableAdvancedContextMenu(RichTextBox rtb)
		{
			return (bool)rtb.GetValue(EnableAdvancedContextMenuProperty);
		}

		/// <summary>
		/// Enables or disables the advanced context menu.
		/// </summary>
		public static void SetEnableAdvancedContextMenu(RichTextBox rtb, bool value)
		{
			rtb.SetValue(EnableAdvancedContextMenuProperty, value);
		}

		private static void OnEnableAdvancedContextMenuChanged(
			DependencyObject d,
			DependencyPropertyChangedEventArgs e)
		{
			// The property is typed by RichTextBox accessors but can be set on any
			// DependencyObject; anything else is ignored.
			if (d is not RichTextBox rtb)
			{
				return;
			}

			if ((bool)e.NewValue)
			{
				// The opening handler is hooked only when this class built the menu, so a menu
				// supplied by the caller is left alone.
				if (EnsureContextMenu(rtb))
				{
					rtb.ContextMenuOpening += OnContextMenuOpening;
				}

				// IsDocumentEnabled lets hyperlinks inside the document react to clicks, which is
				// what raises RequestNavigate for the handler added next.
				rtb.IsDocumentEnabled = true;
				rtb.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(OnHyperlinkRequestNavigate));
			}
			else
			{
				rtb.ContextMenuOpening -= OnContextMenuOpening;
				rtb.RemoveHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(OnHyperlinkRequestNavigate));

				// Only a menu this class built carries IMAGE_PROPERTIES_TAG, so a caller's own
				// menu survives disabling.
				if (rtb.ContextMenu?.Tag == IMAGE_PROPERTIES_TAG)
				{
					rtb.ContextMenu = null;
				}
			}
		}

		/// <summary>
		/// Returns true only when it created and assigned a new menu, and false when any menu
		/// already exists. The menu items find their box through the menu's PlacementTarget, and
		/// their visibility is driven by their Tag objects.
		/// </summary>
		private static bool EnsureContextMenu(RichTextBox rtb)
		{
			if (rtb.ContextMenu != null)
			{
				return false;
			}

			var contextMenu = new ContextMenu() { Tag = IMAGE_PROPERTIES_TAG };

			contextMenu.Items.Add(new MenuItem()
			{
				Command = ApplicationCommands.Cut,
				CommandTarget = rtb
			});

			contextMenu.Items.Add(new MenuItem()
			{
				Command = ApplicationCommands.Copy,
				CommandTarget = rtb
			});

			contextMenu.Items.Add(new MenuItem()
			{
				Command = ApplicationCommands.Paste,
				CommandTarget = rtb
			});

			// Starts collapsed and shares the image tag so that it appears only together with the
			// image properties item.
			contextMenu.Items.Add(new Separator() { Tag = IMAGE_PROPERTIES_TAG, Visibility = Visibility.Collapsed });

			var propertiesMenuItem = new MenuItem() { Header = "Image Properties...", Tag = IMAGE_PROPERTIES_TAG, Visibility = Visibility.Collapsed };
			propertiesMenuItem.Click += OnImagePropertiesClick;
			contextMenu.Items.Add(propertiesMenuItem);

			contextMenu.Items.Add(new Separator() { Tag = HYPERLINK_SEPARATOR_TAG, Visibility = Visibility.Collapsed });

			var insertHyperlinkMenuItem = new MenuItem() { Header = "Insert Hyperlink...", Tag = INSERT_HYPERLINK_TAG, Visibility = Visibility.Collapsed };
			insertHyperlinkMenuItem.Click += OnInsertHyperlinkClick;
			contextMenu.Items.Add(insertHyperlinkMenuItem);

			var editHyperlinkMenuItem = new MenuItem() { Header = "Edit Hyperlink...", Tag = EDIT_HYPERLINK_TAG, Visibility = Visibility.Collapsed };
			editHyperlinkMenuItem.Click += OnEditHyperlinkClick;
			contextMenu.Items.Add(editHyperlinkMenuItem);

			// Shares EDIT_HYPERLINK_TAG with the edit item, so both are shown or hidden together.
			var removeHyperlinkMenuItem = new MenuItem() { Header = "Remove Hyperlink", Tag = EDIT_HYPERLINK_TAG, Visibility = Visibility.Collapsed };
			removeHyperlinkMenuItem.Click += OnRemoveHyperlinkClick;
			contextMenu.Items.Add(removeHyperlinkMenuItem);

			rtb.ContextMenu = contextMenu;

			return true;
		}

		private static void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			var rtb = (RichTextBox)sender;

			// Rebuilds the menu if it was cleared while the handler stayed attached; with an
			// existing menu this does nothing.
			EnsureContextMenu(rtb);

			var image = GetSingleSelectedImage(rtb);
			bool imagePropertiesEnabled = (image != null) && !rtb.IsReadOnly;

			var existingHyperlink = GetSelectionHyperlink(rtb);

			// Inserting is offered only when the selection is neither inside a link nor exactly
			// one image. For example, a selected picture shows only Image Properties.
			bool insertHyperlinkEnabled = (existingHyperlink == null) && (image == null) && !rtb.IsReadOnly;

			bool editHyperlinkEnabled = (existingHyperlink != null) && !rtb.IsReadOnly;

			foreach (object item in rtb.ContextMenu.Items)
			{
				if (item is not FrameworkElement element)
				{
					continue;
				}

				if (element.Tag == IMAGE_PROPERTIES_TAG)
				{
					element.Visibility = imagePropertiesEnabled ? Visibility.Visible : Visibility.Collapsed;
				}
				else if (element.Tag == INSERT_HYPERLINK_TAG)
				{
					element.Visibility = insertHyperlinkEnabled ? Visibility.Visible : Visibility.Collapsed;
				}
				else if (element.Tag == EDIT_HYPERLINK_TAG)
				{
					element.Visibility = editHyperlinkEnabled ? Visibility.Visible : Visibility.Collapsed;
				}
				else if (element.Tag == HYPERLINK_SEPARATOR_TAG)
				{
					// The separator is shown when either the insert item or the edit/remove items
					// are visible, so it never stands alone.
					element.Visibility = insertHyperlinkEnabled || editHyperlinkEnabled ? Visibility.Visible : Visibility.Collapsed;
				}
			}

		}

		private static void OnImagePropertiesClick(object sender, RoutedEventArgs e)
		{
			var menuItem = (MenuItem)sender;
			var contextMenu = (ContextMenu)menuItem.Parent;
			var rtb = (RichTextBox)contextMenu.PlacementTarget;
			var image = GetSingleSelectedImage(rtb);
			if (image?.Source == null)
			{
				return;
			}

			// A NaN Width means the image is auto-sized, so the dialog starts from the bitmap's
			// own size instead.
			double width = (double.IsNaN(image.Width)) ? image.Source.Width : image.Width;
			double height = (double.IsNaN(image.Height)) ? image.Source.Height : image.Height;

			var dialog = new ImagePropertiesDialog(Window.GetWindow(rtb), width, height);
			if (dialog.ShowDialog() == true)
			{
				// The size is applied only when a value moves by more than TOLERANCE. For example,
				// 100 to 100.005 is treated as unchanged.
				if (!DoubleUtilities.Equals(dialog.ImageWidth, width, TOLERANCE) ||
					(!DoubleUtilities.Equals(dialog.ImageHeight, height, TOLERANCE)))
				{
					UpdateImageSize(image, dialog.ImageWidth, dialog.ImageHeight);
				}
			}
		}

		private static void OnHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// Tag is preferred because it holds the exact stored target, including project
			// targets; NavigateUri is only set when the text parses as an absolute URI.
			string target = (e.OriginalSource as Hyperlink)?.Tag as string ?? e.Uri?.ToString();
			if (string.IsNullOrEmpty(target))
			{
				return;
			}

			// The event is marked handled once a target exists, even if the scheme below is not
			// one that gets opened.
			e.Handled = true;

			if (PelteRa.Models.Common.RichText.RichTextHyperlinkTarget.IsProjectTarget(target))
			{
				// A missing workspace and a failed lookup both end in the same warning.
				if (GetWorkspace(sender as DependencyObject)?.TryNavigateToProjectTarget(target) != true)
				{
					MessageBox.Show(
						"The linked document was not found in the current project.",
						"Hyperlink",
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
				}

				return;
			}

			// Only http, https and mailto are launched through the shell; any other absolute
			// scheme, or text that does not parse, does nothing.
			if (Uri.TryCreate(target, UriKind.Absolute, out var uri) &&
				((uri.Scheme == Uri.UriSchemeHttp) ||
				(uri.Scheme == Uri.UriSchemeHttps) ||
				(uri.Scheme == Uri.UriSchemeMailto)))
			{
				Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
				{
					UseShellExecute = true
				});
			}
		}

		private static void OnInsertHyperlinkCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			var rtb = sender as RichTextBox;
			// Requires the attached property to be true, so boxes without the behaviour never run
			// the class-wide command.
			e.CanExecute = (rtb != null) && !rtb.IsReadOnly && GetEnableAdvancedContextMenu(rtb);
		}

		private static void OnInsertHyperlinkCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			var rtb = (RichTextBox)sender;
			// The one command toggles meaning: inside an existing link it edits that link,
			// otherwise it inserts a new one.
			if (GetSelectionHyperlink(rtb) != null)
			{
				EditHyperlink(rtb);
			}
			else
			{
				InsertHyperlink(rtb);
			}
		}

		private static void OnInsertHyperlinkClick(object sender, RoutedEventArgs e)
		{
			InsertHyperlink(GetMenuRichTextBox(sender));
		}

		private static void InsertHyperlink(RichTextBox rtb)
		{
			// Line breaks become spaces so the dialog shows one line. For example, "a\r\nb "
			// becomes "a b".
			string text = rtb.Selection.Text.Trim().Replace("\r\n", " ").Replace('\n', ' ');
			var dialog = CreateHyperlinkDialog(rtb, text, target: null);
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			string target = dialog.Target;
			if (!ValidateResolvedTarget(target))
			{
				return;
			}

			// BeginChange and EndChange group the edits into one undo unit, and the finally block
			// keeps the change block closed if an edit throws.
			rtb.BeginChange();

			try
			{
				Hyperlink hyperlink;
				// When the user kept the proposed text, the existing selection is wrapped and
				// keeps its formatting and line breaks. Otherwise the selection is deleted and a
				// new plain Run is inserted at the caret.
				if (!rtb.Selection.IsEmpty && (dialog.LinkText == text))
				{
					hyperlink = new Hyperlink(rtb.Selection.Start, rtb.Selection.End);
				}
				else
				{
					if (!rtb.Selection.IsEmpty)
					{
						rtb.Selection.Text = string.Empty;
					}

					hyperlink = new Hyperlink(new Run(dialog.LinkText), rtb.CaretPosition);
				}

				SetHyperlinkTarget(hyperlink, target);
			}
			finally
			{
				rtb.EndChange();
			}

			rtb.Focus();
		}

		private static void OnEditHyperlinkClick(object sender, RoutedEventArgs e)
		{
			EditHyperlink(GetMenuRichTextBox(sender));
		}

		private static void EditHyperlink(RichTextBox rtb)
		{
			var hyperlink = GetSelectionHyperlink(rtb);
			if (hyperlink == null)
			{
				return;
			}

			// The current link text and target pre-fill the dialog; Tag is read before NavigateUri
			// for the same reason as in navigation.
			string linkText = new TextRange(hyperlink.ContentStart, hyperlink.ContentEnd).Text;
			string target = hyperlink.Tag as string ?? hyperlink.NavigateUri?.ToString();
			var dialog = CreateHyperlinkDialog(rtb, linkText, target);
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			string resolvedTarget = dialog.Target;
			if (!ValidateResolvedTarget(resolvedTarget))
			{
				return;
			}

			rtb.BeginChange();

			try
			{
				SetHyperlinkTarget(hyperlink, resolvedTarget);
				// Replacing all inlines with one Run drops any formatting that was inside the
				// link.
				hyperlink.Inlines.Clear();
				hyperlink.Inlines.Add(new Run(dialog.LinkText));
			}
			finally
			{
				rtb.EndChange();
			}

			rtb.Focus();
		}

		private static void OnRemoveHyperlinkClick(object sender, RoutedEventArgs e)
		{
			var rtb = GetMenuRichTextBox(sender);
			var hyperlink = GetSelectionHyperlink(rtb);
			// SiblingInlines is null when the link is not held in an inline collection, so there
			// is nowhere to move its content.
			if (hyperlink?.SiblingInlines == null)
			{
				return;
			}

			rtb.BeginChange();
			try
			{
				// Moves each child out in order, just before the link, so the text stays in place
				// when the empty link is removed afterwards.
				while (hyperlink.Inlines.FirstInline != null)
				{
					var inline = hyperlink.Inlines.FirstInline;
					hyperlink.Inlines.Remove(inline);
					hyperlink.SiblingInlines.InsertBefore(hyperlink, inline);
				}

				hyperlink.SiblingInlines.Remove(hyperlink);
			}
			finally
			{
				rtb.EndChange();
			}

			rtb.Focus();
		}

		private static HyperlinkPropertiesDialog CreateHyperlinkDialog(RichTextBox rtb, string linkText, string target)
		{
			// Without a workspace the dialog gets an empty list of project documents, so only
			// typed targets are possible.
			var targetDocuments = (GetWorkspace(rtb)?.GetHyperlinkTargetDocuments()
				?? Enumerable.Empty<(string Title, Func<string> ResolveTarget)>())
				.Select(d => new HyperlinkPropertiesDialog.ProjectDocumentChoice(d.Title, d.ResolveTarget));

			return new HyperlinkPropertiesDialog(
				Window.GetWindow(rtb),
				linkText,
				target,
				targetDocuments);
		}

		/// <summary>
		/// Shows a warning and returns false for a null or empty target, which callers use to
		/// abandon the edit before changing the document.
		/// </summary>
		private static bool ValidateResolvedTarget(string target)
		{
			if (!string.IsNullOrEmpty(target))
			{
				return true;
			}

			MessageBox.Show(
				"The hyperlink target could not be resolved.",
				"Hyperlink",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);

			return false;
		}

		private static void SetHyperlinkTarget(Hyperlink link, string target)
		{
			link.Tag = target;

			// Targets that are not absolute URIs, such as project targets, live only in Tag, and
			// NavigateUri keeps whatever value it had.
			if (Uri.TryCreate(target, UriKind.Absolute, out var uri))
			{
				link.NavigateUri = uri;
			}
		}

		private static Hyperlink GetSelectionHyperlink(RichTextBox rtb)
		{
			// Walks up from the selection start through enclosing text elements; the first
			// Hyperlink found wins, and reaching a non-TextElement parent means there is no link.
			var parent = rtb.Selection.Start.Parent;
			while (parent is TextElement textElement)
			{
				if (parent is Hyperlink link)
				{
					return link;
				}

				parent = textElement.Parent;
			}

			return null;
		}

		private static RichTextBox GetMenuRichTextBox(object menuItemSender)
		{
			var menuItem = (MenuItem)menuItemSender;
			var contextMenu = (ContextMenu)menuItem.Parent;
			return (RichTextBox)contextMenu.PlacementTarget;
		}

		private static WorkspaceVM GetWorkspace(DependencyObject reference)
		{
			// Uses the element itself if it is a Window, otherwise its host window, and falls back
			// to the application's main window when there is neither.
			var window = reference as Window
				?? (reference == null ? null : Window.GetWindow(reference))
				?? Application.Current.MainWindow;

			return window?.DataContext as WorkspaceVM;
		}

		/// <summary>
		/// Updates the width and height of the supplied image, then refreshes its required
		/// <see cref="InlineUIContainer" /> parent.
		/// </summary>
		private static void UpdateImageSize(Image image, double newWidth, double newHeight)
		{
			// Only images hosted in an InlineUIContainer are resized; GetSingleSelectedImage
			// already returns nothing else.
			if (image.Parent is not InlineUIContainer inlineParent)
			{
				return;
			}

			image.Width = newWidth;
			image.Height = newHeight;
			// Fill stretches the picture to the exact box, so the width and height chosen in the
			// dialog can change the aspect ratio.
			image.Stretch = Stretch.Fill;

			// Re-parent the image to the wrapping container, which forces the container to re-measure,
			// which will correctly handle the new dimensions of the image.
			inlineParent.Child = image;
		}

		private static Image GetSingleSelectedImage(RichTextBox rtb)
		{
			var selection = rtb.Selection;
			if (selection.IsEmpty)
			{
				return null;
			}

			Image image = null;
			// Walks every context position from the selection start to the selection end. Element
			// start and end tags match no case and are skipped.
			for (var pointer = selection.Start; pointer?.CompareTo(selection.End) < 0; pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
			{
				var symbol = pointer.GetPointerContext(LogicalDirection.Forward);
				switch (symbol)
				{
					case TextPointerContext.None:
					{
						break;
					}
					case TextPointerContext.Text:
					{
						string text = pointer.GetTextInRun(LogicalDirection.Forward);
						// Whitespace around the image is allowed, so selecting " [img] " still
						// counts as a single image.
						if (!string.IsNullOrWhiteSpace(text))
						{
							return null; // Multiple content found
						}

						break;
					}
					case TextPointerContext.EmbeddedElement:
					{
						var candidate = pointer.GetAdjacentElement(LogicalDirection.Forward) as Image;
						if ((candidate != null) && (image == null))
						{
							image = candidate;
							break;
						}

						return null; // Not found: embedded element but not an Image; or multiple images.
					}
				}
			}

			// The container check matches UpdateImageSize, which can only refresh images held by
			// an InlineUIContainer.
			return (image?.Parent is InlineUIContainer) ? image : null;
		}

		private const double TOLERANCE = 0.01;

		/// <summary>
		/// The hyperlink separator tag.
		/// </summary>
		private static readonly object HYPERLINK_SEPARATOR_TAG = new object();

		/// <summary>
		/// The insert hyperlink command tag.
		/// </summary>
		private static readonly object INSERT_HYPERLINK_TAG = new object();

		/// <summary>
		/// The edit hyperlink command tag.
		/// </summary>
		private static readonly object EDIT_HYPERLINK_TAG = new object();
	}
}
