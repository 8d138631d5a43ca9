/*
 * Handles selection, keyboard shortcuts and find-box focus for the tabular editor's item list.
 * When keyboard focus enters an unselected item, or the user right-clicks one, that item becomes
 * the only selection. Ctrl+C, X, V and L run the matching view model commands when no text box has
 * focus. Ctrl+F inside a text box jumps to the next match of the selected text. Showing or hiding
 * the find box moves focus between that box and the list.
 */
namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor
{

	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;
	using System.Windows.Threading;
	using ViewModels.Components.StructuredDocuments.TabularEditor;

	public partial class StructuredDocumentTabularEditorView : UserControl
	{
		#region Constructors and Destructor

		public StructuredDocumentTabularEditorView()
		{
			InitializeComponent();
		}
		#endregion

		#region Methods
		private void Border_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The check runs only when focus enters the item (NewValue true). Focus leaving the
			// item, or entering one that is already selected, leaves the selection as it is.
			if (sender is FrameworkElement {DataContext: StructuredDocumentItemVM item})
				if ((bool) e.NewValue && !item.IsSelected)
				{
					// The list selection is cleared first, so this item becomes the only selected
					// one instead of being added to the current selection.
					ItemsList.SelectedItems.Clear();
					item.IsSelected = true;
				}
		}

		private void ListViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Right-clicking an item that is already selected keeps the current multi-selection.
			// Only an unselected item replaces it.
			if (sender is ListViewItem {DataContext: StructuredDocumentItemVM item} && !item.IsSelected)
			{
				ItemsList.SelectedItems.Clear();
				item.IsSelected = true;
			}
		}

		private void ItemsList_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// The equality test needs Control alone, so Ctrl+Shift or Ctrl+Alt combinations pass
			// through untouched.
			if (e.Handled || Keyboard.Modifiers != ModifierKeys.Control)
				return;

			if (e.Key == Key.F)
			{
				HandleFindInEditor(e);
				return;
			}

			if (e.Key != Key.C && e.Key != Key.X && e.Key != Key.V && e.Key != Key.L)
				return;

			// Let standard Ctrl+C/V/X/L behavior apply while editing text inline.
			if (Keyboard.FocusedElement is TextBoxBase)
				return;

			if (DataContext is not StructuredDocumentTabularEditorVM vm)
				return;

			// A command runs only if it is set and CanExecute(null) is true. Otherwise e.Handled
			// stays false and the key continues to other handlers.
			if (e.Key == Key.C && vm.CopyItemsCommand is {} copyCommand && copyCommand.CanExecute(null))
			{
				copyCommand.Execute(null);
				e.Handled = true;
			}
			else if (e.Key == Key.X && vm.CutItemsCommand is {} cutCommand && cutCommand.CanExecute(null))
			{
				cutCommand.Execute(null);
				e.Handled = true;
			}
			else if (e.Key == Key.V && vm.PasteItemsCommand is {} pasteCommand && pasteCommand.CanExecute(null))
			{
				pasteCommand.Execute(null);
				e.Handled = true;
			}
			else if (e.Key == Key.L && vm.LinkItemsCommand is {} linkCommand && linkCommand.CanExecute(null))
			{
				linkCommand.Execute(null);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Outside any text box, Ctrl+F is left unhandled. In a RichTextBox it is swallowed, but no
		/// search runs, because only a TextBox is searched.
		/// </summary>
		private static void HandleFindInEditor(KeyEventArgs e)
		{
			// If a TextBox is focused, find the next occurrence of its selected text.
			if (Keyboard.FocusedElement is TextBox textBox)
				FindNextSelectionOccurrence(textBox);

			// Swallow Ctrl+F while a text box has the focus.
			if (Keyboard.FocusedElement is TextBoxBase)
				e.Handled = true;
		}

		/// <summary>
		/// Case-insensitive, current-culture search that wraps around. For example, with text
		/// "abcabc" and "abc" selected at 0, the search starts at 3 and selects 3–5. Pressing again
		/// starts at 6, finds nothing, and wraps to select 0–2.
		/// </summary>
		private static void FindNextSelectionOccurrence(TextBox textBox)
		{
			string selectedText = textBox.SelectedText;
			if (string.IsNullOrEmpty(selectedText))
				return;

			string text = textBox.Text;
			int searchStart = textBox.SelectionStart + textBox.SelectionLength;
			// Min keeps the start index no greater than the text length, which IndexOf requires.
			int nextIndex = text.IndexOf(selectedText, System.Math.Min(searchStart, text.Length), System.StringComparison.CurrentCultureIgnoreCase);
			if (nextIndex < 0)
				nextIndex = text.IndexOf(selectedText, 0, System.StringComparison.CurrentCultureIgnoreCase);

			if (nextIndex >= 0)
				textBox.Select(nextIndex, selectedText.Length);
		}

		/// <summary>
		/// When the find box is hidden, focus goes back to the list so its shortcuts work again.
		/// </summary>
		private void FindTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if ((bool) e.NewValue)
			{
				// Focus and select-all are queued at Input priority rather than run at once, so
				// they take effect after the visibility change has been fully processed.
				Dispatcher.BeginInvoke(() =>
				{
					FindTextBox.Focus();
					FindTextBox.SelectAll();
				}, DispatcherPriority.Input);
			}
			else
				ItemsList.Focus();
		}
		#endregion
	}
}
