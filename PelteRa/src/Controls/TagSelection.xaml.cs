/*
 * Drives a multi-select control from each item's IsSelected property, read and written through
 * reflection. Assigning ItemsSource subscribes to PropertyChanged on every item in the new source,
 * and any IsSelected notification triggers RefreshState. RefreshState then recomputes the chip
 * mirror, the selected count, the placeholder visibility and the remove-button visibility. The
 * chip template is built in code from DisplayMemberPath. SelectionChanged is raised only from the
 * two user handlers and is suppressed while read-only.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelteRa.Controls
{
    /// <summary>
    /// A multi-select selection control.
    /// Selected items appear as chips in the outer box; the dropdown lists every item with a checkbox.
    /// Selection state lives on each item via an IsSelected property — the item is the source of truth.
    /// </summary>
    public partial class TagSelection : UserControl
    {
        /// <summary>
        /// Looked up by name on each item's runtime type; an item without a public bool property of
        /// this name never counts as selected.
        /// </summary>
        private const string IS_SELECTED = "IsSelected";

        /// <summary>
        /// The change callback moves item subscriptions from the old source to the new one and then
        /// refreshes the face.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(TagSelection),
                new PropertyMetadata(null, OnItemsSourceChanged));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Property on each item that supplies the chip text and dropdown row text.
        /// </summary>
        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string), typeof(TagSelection),
                new PropertyMetadata("Name", OnDisplayMemberPathChanged));

        /// <summary>
        /// Defaults to "Name"; both the chip binding and DisplayOf use it as a property name on
        /// each item.
        /// </summary>
        public string DisplayMemberPath
        {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        /// <summary>
        /// Disallows editing the selection.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(TagSelection),
                new PropertyMetadata(false, OnStateChanged));

        /// <summary>
        /// Changing it re-runs RefreshState, so the remove buttons hide or show immediately.
        /// </summary>
        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        /// <summary>
        /// Text shown in the face when nothing is selected.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(TagSelection),
                new PropertyMetadata("<None>"));

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        /// <summary>
        /// Opens and closes the dropdown.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(TagSelection),
                new PropertyMetadata(false));

        /// <summary>
        /// Has no callback; it is plain state for the template to bind to.
        /// </summary>
        public bool IsDropDownOpen
        {
            get => (bool)GetValue(IsDropDownOpenProperty);
            set => SetValue(IsDropDownOpenProperty, value);
        }

        /// <summary>
        /// Read-only keys mean only this class can set these values, and RefreshState is their only
        /// writer.
        /// </summary>
        private static readonly DependencyPropertyKey SelectedCountPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(SelectedCount), typeof(int), typeof(TagSelection),
                new PropertyMetadata(0));
        public static readonly DependencyProperty SelectedCountProperty = SelectedCountPropertyKey.DependencyProperty;

        public int SelectedCount => (int)GetValue(SelectedCountProperty);

        private static readonly DependencyPropertyKey PlaceholderVisibilityPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(PlaceholderVisibility), typeof(Visibility), typeof(TagSelection),
                new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty PlaceholderVisibilityProperty = PlaceholderVisibilityPropertyKey.DependencyProperty;

        public Visibility PlaceholderVisibility => (Visibility)GetValue(PlaceholderVisibilityProperty);

        private static readonly DependencyPropertyKey RemoveButtonVisibilityPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(RemoveButtonVisibility), typeof(Visibility), typeof(TagSelection),
                new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty RemoveButtonVisibilityProperty = RemoveButtonVisibilityPropertyKey.DependencyProperty;

        public Visibility RemoveButtonVisibility => (Visibility)GetValue(RemoveButtonVisibilityProperty);

        /// <summary>
        /// Rebuilt in the constructor and whenever DisplayMemberPath changes.
        /// </summary>
        private static readonly DependencyPropertyKey ChipTemplatePropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(ChipTemplate), typeof(DataTemplate), typeof(TagSelection),
                new PropertyMetadata(null));
        public static readonly DependencyProperty ChipTemplateProperty = ChipTemplatePropertyKey.DependencyProperty;

        public DataTemplate ChipTemplate => (DataTemplate)GetValue(ChipTemplateProperty);

        /// <summary>
        /// Chips in source order. Read-only mirror for the face to render.
        /// </summary>
        public ObservableCollection<object> SelectedItemsView { get; } = new ObservableCollection<object>();

        /// <summary>
        /// Re-enumerates the source on every read and returns a new array in source order. For
        /// example, items A (selected), B (not selected) and C (selected) give [A, C]. A null
        /// source gives an empty array.
        /// </summary>
        public object[] SelectedItems => (ItemsSource ?? Array.Empty<object>()).Cast<object>().Where(IsItemSelected).ToArray();

        /// <summary>
        /// Computed on each read, so for the example above it returns the display texts of A and C
        /// joined as "A, C".
        /// </summary>
        public string SummaryText => string.Join(", ", SelectedItems.Select(DisplayOf));

        /// <summary>
        /// Not raised when code sets IsSelected directly; only the toggle and chip-remove handlers
        /// raise it.
        /// </summary>
        public event EventHandler SelectionChanged;

        public static readonly IValueConverter NotConverter = new NotBooleanConverter();

        private sealed class NotBooleanConverter : IValueConverter
        {
            /// <summary>
            /// Anything that is not boolean true, including null and non-bool values, maps to true;
            /// ConvertBack applies the same rule.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
        }

        public TagSelection()
        {
            // Must run first so the named XAML parts exist before state is pushed.
            InitializeComponent();
            // Needed here because the default DisplayMemberPath never fires its change callback,
            // so without this call ChipTemplate would stay null.
            RebuildChipTemplate();
            // Sets the initial values from the null source: count 0 and placeholder visible.
            RefreshState();
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (TagSelection)d;

            // Unhooking before hooking means an item present in both sources ends with a single
            // subscription.
            if (e.OldValue is IEnumerable oldItems)
            {
                foreach (var item in oldItems) control.Unhook(item);
            }

            if (e.NewValue is IEnumerable newItems)
            {
                foreach (var item in newItems) control.Hook(item);
            }

            control.RefreshState();
        }

        private static void OnDisplayMemberPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TagSelection)d).RebuildChipTemplate();
        }

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TagSelection)d).RefreshState();
        }

        /// <summary>
        /// Items that do not implement INotifyPropertyChanged are skipped, so their selection
        /// changes are not picked up until another refresh runs.
        /// </summary>
        private void Hook(object? item)
        {
            if (item is INotifyPropertyChanged notify)
            {
                notify.PropertyChanged += OnItemPropertyChanged;
            }
        }

        private void Unhook(object? item)
        {
            if (item is INotifyPropertyChanged notify)
            {
                notify.PropertyChanged -= OnItemPropertyChanged;
            }
        }

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Selection changes on an item refresh the face; refreshing more than once is idempotent.
            if (e.PropertyName == null || e.PropertyName == IS_SELECTED)
            {
                RefreshState();
            }
        }

        /// <summary>
        /// Changes no state itself; the face updates through the item's PropertyChanged, and this
        /// handler only forwards the user action.
        /// </summary>
        private void OnItemToggled(object sender, RoutedEventArgs e)
        {
            if (IsReadOnly) return;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnRemoveChipClick(object sender, RoutedEventArgs e)
        {
            if (IsReadOnly) return;

            // The chip's Tag carries its item. When the item has no writable IsSelected,
            // SetItemSelected returns false and no event is raised.
            if (sender is FrameworkElement element && element.Tag is object item
                && SetItemSelected(item, false))
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Refreshes the chip mirror, the displayed selected count, the placeholder visibility, and the per-chip remove button visibility.
        /// </summary>
        private void RefreshState()
        {
            // Captured once so the chips, the count and the placeholder all reflect the same
            // snapshot.
            var selected = SelectedItems;

            // Compares by element Equals so an unchanged selection causes no Clear/Add
            // notifications. A same-length selection with different items or order still triggers
            // a rebuild.
            if (!selected.SequenceEqual(SelectedItemsView))
            {
                SelectedItemsView.Clear();
                foreach (var item in selected) SelectedItemsView.Add(item);
            }

            SetValue(SelectedCountPropertyKey, selected.Length);
            SetValue(PlaceholderVisibilityPropertyKey, selected.Length == 0 ? Visibility.Visible : Visibility.Collapsed);
            // Depends only on IsReadOnly, not on how many chips exist.
            SetValue(RemoveButtonVisibilityPropertyKey, IsReadOnly ? Visibility.Collapsed : Visibility.Visible);
        }

        /// <summary>
        /// Rebuilds the chip template against the current DisplayMemberPath.
        /// </summary>
        private void RebuildChipTemplate()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            // The binding resolves against each chip's DataContext, which is the item, so a dotted
            // path works here even though DisplayOf cannot follow one.
            text.SetBinding(TextBlock.TextProperty, new Binding(DisplayMemberPath));
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // Assigning a new template object rather than mutating the old one lets bindings to
            // ChipTemplate pick up the change.
            SetValue(ChipTemplatePropertyKey, new DataTemplate { VisualTree = text });
        }

        /// <summary>
        /// Reads an item's display text via the configured DisplayMemberPath; falls back to ToString() when the property isn't reflectable.
        /// </summary>
        private string DisplayOf(object item)
        {
            // GetProperty only matches a single public property name. For example, an item whose
            // Name is "Red" yields "Red", while a null value or a missing property falls back to
            // ToString, and a null ToString falls back to empty.
            return item.GetType().GetProperty(DisplayMemberPath)?.GetValue(item)?.ToString() ?? item.ToString() ?? string.Empty;
        }

        private static bool IsItemSelected(object item)
        {
            var property = item.GetType().GetProperty(IS_SELECTED);
            var value = property?.GetValue(item);
            // A null or non-bool value counts as unselected; a bool? holding true boxes to bool
            // and counts as selected.
            return value is bool b && b;
        }

        private static bool SetItemSelected(object item, bool selected)
        {
            var property = item.GetType().GetProperty(IS_SELECTED);
            // A missing or read-only IsSelected returns false so callers can skip raising
            // SelectionChanged.
            if (property == null || !property.CanWrite) return false;
            property.SetValue(item, selected);
            return true;
        }
    }
}
