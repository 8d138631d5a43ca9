using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using InplaceEditBoxLib.Events;
using InplaceEditBoxLib.Interfaces;
using PelteRa.ViewModels.ToolPanes.Projects;

namespace PelteRa.Views.ToolPanes.Projects
{
    /// <summary>
    /// In-place rename of the project tree items. Each item shows a collapsed edit box over its
    /// name; the item's RequestEdit shows it with the current name, Enter or leaving the box
    /// renames through ItemRenamedCommand, and Escape cancels through ItemRenameCancelledCommand.
    /// </summary>
    public partial class ProjectExplorerView
    {
        /// <summary>
        /// The item each loaded edit box listens to, and its handler, so Unloaded can unsubscribe
        /// even once the box's DataContext has gone.
        /// </summary>
        private readonly Dictionary<TextBox, (IEditBox Item, RequestEditEventHandler Handler)> m_editBoxes = new();

        private void OnNameEditBoxLoaded(Object sender, RoutedEventArgs e)
        {
            var editBox = (TextBox)sender;
            if (m_editBoxes.ContainsKey(editBox) || !(editBox.DataContext is IEditBox item))
                return;
            RequestEditEventHandler handler = (s, args) =>
            {
                if (args.Request == RequestEditEvent.BeginEdit)
                    BeginEdit(editBox);
            };
            m_editBoxes.Add(editBox, (item, handler));
            item.RequestEdit += handler;
            // A newly created item starts its rename once its view is loaded.
            (item as ProjectItemVM)?.OnLoaded();
        }

        private void OnNameEditBoxUnloaded(Object sender, RoutedEventArgs e)
        {
            var editBox = (TextBox)sender;
            if (m_editBoxes.Remove(editBox, out var subscription))
                subscription.Item.RequestEdit -= subscription.Handler;
        }

        private void OnNameEditBoxKeyDown(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                EndEdit((TextBox)sender, true);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                EndEdit((TextBox)sender, false);
                e.Handled = true;
            }
        }

        private void OnNameEditBoxLostKeyboardFocus(Object sender, KeyboardFocusChangedEventArgs e)
        {
            EndEdit((TextBox)sender, true);
        }

        private void BeginEdit(TextBox editBox)
        {
            editBox.Text = (editBox.DataContext as ProjectItemVM)?.Name;
            editBox.Visibility = Visibility.Visible;
            // As for the find box, the box only takes the focus once it has been laid out.
            Dispatcher.BeginInvoke(() =>
            {
                editBox.Focus();
                editBox.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// The box is collapsed first, so the focus loss this causes finds it closed and does not
        /// rename a second time.
        /// </summary>
        private static void EndEdit(TextBox editBox, Boolean rename)
        {
            if (editBox.Visibility != Visibility.Visible)
                return;
            editBox.Visibility = Visibility.Collapsed;
            if (editBox.DataContext is ProjectItemVM item)
            {
                if (rename)
                    item.ItemRenamedCommand.Execute(Tuple.Create(editBox.Text, (Object)item));
                else
                    item.ItemRenameCancelledCommand.Execute(null);
            }
        }
    }
}
