/*
 * Code-behind that orders a list view by whichever column header is clicked. It takes the property
 * name from that column's DisplayMemberBinding path and applies it to the default collection view
 * of the items. Two fields remember the previous column and direction across clicks.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelteRa.Views.ToolPanes.Baselines
{
    public partial class BaselinesView : UserControl
    {
        private ListSortDirection m_lastSortDirection;
        private String? m_lastSortHeader;

        public BaselinesView()
        {
            InitializeComponent();
        }

        private void OnColumnHeaderClick(Object sender, RoutedEventArgs e)
        {
            // Get sorting header and direction
            var header = e.OriginalSource as GridViewColumnHeader;
            if ((header != null) && (header.Column != null))
            {
                var binding = header.Column.DisplayMemberBinding as Binding;
                // A column with no Binding as its display member gives no property path, so a
                // click on its header does nothing.
                if (binding == null)
                    return;
                String sortHeader = binding.Path.Path;
                // The direction is descending only when the same column was last sorted ascending,
                // and ascending otherwise. The first click is ascending because the fields start
                // as null and Ascending.
                var sortDirection = (sortHeader == m_lastSortHeader) && (m_lastSortDirection == ListSortDirection.Ascending) ? ListSortDirection.Descending : ListSortDirection.Ascending;
                m_lastSortHeader = sortHeader;
                m_lastSortDirection = sortDirection;
                // Clear previous sort and set new one
                ListView? lv = sender as ListView;
                if (lv == null)
                    return;
                ICollectionView dataView = CollectionViewSource.GetDefaultView(lv.ItemsSource);
                if (dataView != null)
                {
                    dataView.SortDescriptions.Clear();
                    dataView.SortDescriptions.Add(new SortDescription(sortHeader, sortDirection));
                }
            }
        }
    }
}
