using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelteRa.Views.ToolPanes.Projects
{
    public partial class ProjectExplorerView : UserControl
    {
        public ProjectExplorerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Up and Down are handled in the preview phase so the TreeView's own arrow handling never
        /// runs once a TreeViewItem is the source; other keys pass through unchanged.
        /// </summary>
        private void OnPreviewKeyDown(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                if (e.OriginalSource is TreeViewItem selectedItem)
                {
                    SelectPreviousItem(selectedItem);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Down)
            {
                if (e.OriginalSource is TreeViewItem selectedItem)
                {
                    SelectNextItem(selectedItem);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Moves to the item drawn above: the previous sibling, or its last visible child if that
        /// sibling is expanded, or else the parent. Only one level is descended, so a deeper
        /// expanded grandchild is not reached.
        /// </summary>
        private void SelectPreviousItem(TreeViewItem item)
        {
            TreeViewItem? itemToSelect = null;
            TreeViewItem? parentItem = GetParent(item);
            // A root item has no TreeViewItem parent, so its peers are the TreeView's other roots;
            // Up on the first root leaves the selection unchanged.
            if (parentItem != null)
            {
                List<TreeViewItem> parentChildren = GetChildren(parentItem);
                int itemIndex = parentChildren.IndexOf(item);
                if (itemIndex > 0)
                {
                    TreeViewItem peerItem = parentChildren[itemIndex - 1];
                    if (peerItem.IsExpanded && (peerItem.Items.Count > 0))
                    {
                        // Select last child of last peer item
                        List<TreeViewItem> peerChildren = GetChildren(peerItem);
                        itemToSelect = peerChildren[peerChildren.Count - 1];
                    }
                    else
                        // Select peer item
                        itemToSelect = peerItem;
                }
                else
                    // Select parent item
                    itemToSelect = parentItem;
            }
            else if (ItemsControl.ItemsControlFromItemContainer(item) is ItemsControl rootOwner)
            {
                int rootIndex = rootOwner.ItemContainerGenerator.IndexFromContainer(item);
                if ((rootIndex > 0) && (rootOwner.ItemContainerGenerator.ContainerFromIndex(rootIndex - 1) is TreeViewItem peerRoot))
                {
                    if (peerRoot.IsExpanded && (peerRoot.Items.Count > 0))
                    {
                        List<TreeViewItem> peerChildren = GetChildren(peerRoot);
                        itemToSelect = peerChildren[peerChildren.Count - 1];
                    }
                    else
                        itemToSelect = peerRoot;
                }
            }
            if (itemToSelect != null)
            {
                // Selecting alone does not move keyboard focus or scroll, so the next key press
                // would start from the old item without these calls.
                itemToSelect.IsSelected = true;
                itemToSelect.BringIntoView();
                itemToSelect.Focus();
            }
        }

        /// <summary>
        /// Moves to the first child of an expanded item, otherwise climbs ancestors until one has a
        /// next sibling. Down on the last visible item finds none and leaves the selection
        /// unchanged.
        /// </summary>
        private void SelectNextItem(TreeViewItem item)
        {
            TreeViewItem? itemToSelect = null;
            if (item.IsExpanded && (item.Items.Count > 0))
                // Select first child item
                itemToSelect = GetChildren(item)[0];
            else
            {
                TreeViewItem currentItem = item;
                TreeViewItem? parentItem;
                while ((parentItem = GetParent(currentItem)) != null)
                {
                    List<TreeViewItem> parentChildren = GetChildren(parentItem);
                    int itemIndex = parentChildren.IndexOf(currentItem);
                    // IndexOf gives -1 if the container was not found among the children, which
                    // also passes this test and picks the parent's first child.
                    if (itemIndex < (parentChildren.Count - 1))
                    {
                        // Select peer item
                        itemToSelect = parentChildren[itemIndex + 1];
                        break;
                    }
                    else
                        // Look for peer item of parent
                        currentItem = parentItem;
                }
                if ((itemToSelect == null) && (ItemsControl.ItemsControlFromItemContainer(currentItem) is ItemsControl rootOwner))
                {
                    int rootIndex = rootOwner.ItemContainerGenerator.IndexFromContainer(currentItem);
                    if (rootIndex >= 0)
                        itemToSelect = rootOwner.ItemContainerGenerator.ContainerFromIndex(rootIndex + 1) as TreeViewItem;
                }
            }
            if (itemToSelect != null)
            {
                itemToSelect.IsSelected = true;
                itemToSelect.BringIntoView();
                itemToSelect.Focus();
            }
        }

        /// <summary>
        /// Visibility turns true before layout has finished, so focusing is queued at Input
        /// priority; focusing straight away could be lost.
        /// </summary>
        private void FindTextBox_IsVisibleChanged(Object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((Boolean)e.NewValue)
            {
                // Set the focus and select all text if the FindTextBox is visible
                Dispatcher.BeginInvoke(() =>
                {
                    FindTextBox.Focus();
                    FindTextBox.SelectAll();
                }, System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Return the parent of the specifed <see cref="DependencyObject"/> based on
        /// traversing from the current object up through its parents until a type
        /// derived from <see cref="TreeViewItem"/> is found.
        /// </summary>
        /// <param name="item">Child <see cref="DependencyObject"/> to search</param>
        /// <returns>Parent specified using type <see cref="TreeViewItem"/></returns>
        private TreeViewItem? GetParent(DependencyObject item)
        {
            // Walks the visual tree, so any non-item elements between an item and its parent item
            // are skipped.
            DependencyObject? dependencyObject = VisualTreeHelper.GetParent(item);
            while ((dependencyObject != null) && !(dependencyObject is TreeViewItem))
                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
            return dependencyObject as TreeViewItem;
        }

        /// <summary>
        /// Returns all the child <see cref="TreeViewItem"/> objects in the specified
        /// <see cref="TreeViewItem"/>'s collection.
        /// </summary>
        /// <param name="parentItem"><see cref="TreeViewItem"/> to get child items from</param>
        /// <returns>Collection of <see cref="TreeViewItem"/> typed child items</returns>
        private List<TreeViewItem> GetChildren(TreeViewItem parentItem)
        {
            // Visiting the visual children first makes containers exist before ContainerFromItem
            // is asked; children still without a container are left out of the list.
            Int32 count = VisualTreeHelper.GetChildrenCount(parentItem);
            for (Int32 i = 0; i < count; i++)
                VisualTreeHelper.GetChild(parentItem, i); // Required to ensure items are rendered (not virtualized)...
            var items = new List<TreeViewItem>();
            if (parentItem != null)
            {
                foreach (Object subItem in parentItem.Items)
                {
                    TreeViewItem? item = subItem as TreeViewItem ?? parentItem.ItemContainerGenerator.ContainerFromItem(subItem) as TreeViewItem;
                    if (item != null)
                        items.Add(item);
                }
            }
            return items;
        }
    }
}
