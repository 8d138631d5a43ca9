/*
 * Lets the user tick which grid view columns to show. The full list of columns is shown with one
 * check box each, and a separate editable copy of the current selection is kept. Check boxes are
 * not bound to that selection. Instead, each box takes its state from the copy when it loads, and
 * each click adds the column to the copy or removes it. Callers read the copy through the
 * interface after ShowDialog, and the creator supplies a localized default title.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using I18N.DotNet;
using PelteRa.Services.GridViewColumns;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Extensions;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.AttachedProperties;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
    public partial class GridViewColumnsSelectionDialog : DialogBase, IGridViewColumnsSelectionDialog
    {
        public IEnumerable<IGridViewColumnInfo> AvailableColumns => m_availableColumns;
        public ObservableList<IGridViewColumnInfo> SelectedColumns => m_selectedColumns;

        public string DialogTitle { get; }

        private readonly IEnumerable<IGridViewColumnInfo> m_availableColumns;
        private readonly ObservableList<IGridViewColumnInfo> m_selectedColumns;

        private GridViewColumnsSelectionDialog(IEnumerable<IGridViewColumnInfo> availableColumns, IEnumerable<IGridViewColumnInfo> selectedColumns, string title) : base(owner: null)
        {
            InitializeComponent();

            DialogTitle = title;

			m_availableColumns = availableColumns;
            // Copies the caller's selection, so ticking and unticking never changes the caller's
            // collection.
            m_selectedColumns = new ObservableList<IGridViewColumnInfo>(selectedColumns);

            DataContext = this;
        }

        /// <summary>
        /// The interface exposes the working copy, which holds the ticked columns in the order they
        /// were ticked.
        /// </summary>
        IEnumerable<IGridViewColumnInfo> IGridViewColumnsSelectionDialog.SelectedColumns => SelectedColumns;

        bool? IGridViewColumnsSelectionDialog.ShowDialog() => base.ShowDialog();

        /// <summary>
        /// A column's box shows ticked when the column is among the selected ones.
        /// </summary>
        private void OnColumnCheckBoxLoaded(object sender, RoutedEventArgs e)
        {
            // Reads the state once, when the box loads, because IsChecked is not bound to the
            // selection.
            var checkBox = (CheckBox)sender;
            checkBox.IsChecked = m_selectedColumns.Contains((IGridViewColumnInfo)checkBox.DataContext);
        }

        /// <summary>
        /// Ticking a column appends it to the selected ones; unticking removes it.
        /// </summary>
        private void OnColumnCheckBoxClick(object sender, RoutedEventArgs e)
        {
            var checkBox = (CheckBox)sender;
            var column = (IGridViewColumnInfo)checkBox.DataContext;
            if (checkBox.IsChecked == true)
            {
                // The membership check keeps a column from being listed twice if a click repeats a
                // tick.
                if (!m_selectedColumns.Contains(column))
                {
                    m_selectedColumns.Add(column);
                }
            }
            else
            {
                m_selectedColumns.Remove(column);
            }
        }

        private sealed class GridViewColumnsSelectionDialogCreator : AutoRegisteredGlobalService<IGridViewColumnsSelectionDialogCreator>, IGridViewColumnsSelectionDialogCreator
        {
            public IGridViewColumnsSelectionDialog CreateDialog(IEnumerable<IGridViewColumnInfo> availableColumns, IEnumerable<IGridViewColumnInfo> selectedColumns, string title = null)
            {
                // A null title falls back to the localized "Show/Hide Columns".
                return new GridViewColumnsSelectionDialog(availableColumns, selectedColumns, title ?? GlobalLocalizer.Localize((PlainString) "Show/Hide Columns"));
            }
        }
    }
}
