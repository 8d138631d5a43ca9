// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// Attached properties that make the columns of a <see cref="GridView"/> from a collection of
/// <see cref="IGridViewColumnInfo"/> and keep them in step with it. The cell of a row in a column shows
/// what <see cref="CellDataContextSelectorProperty"/> gives for the row and column (the row item when
/// none is set), through <see cref="CellTemplateSelectorProperty"/>. The header shows the column info
/// through <see cref="HeaderTemplateProperty"/>, or its name when none is set. Column widths are bound
/// both ways to the column infos.
/// </summary>
public static class GridViewColumns
{
    public static readonly DependencyProperty ColumnsSourceProperty = DependencyProperty.RegisterAttached(
        "ColumnsSource", typeof(IEnumerable), typeof(GridViewColumns), new PropertyMetadata(null, OnColumnsSourceChanged));

    public static readonly DependencyProperty CellDataContextSelectorProperty = DependencyProperty.RegisterAttached(
        "CellDataContextSelector", typeof(GridViewCellDataContextSelector), typeof(GridViewColumns), new PropertyMetadata(null, OnSettingChanged));

    public static readonly DependencyProperty CellTemplateSelectorProperty = DependencyProperty.RegisterAttached(
        "CellTemplateSelector", typeof(DataTemplateSelector), typeof(GridViewColumns), new PropertyMetadata(null, OnSettingChanged));

    public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.RegisterAttached(
        "HeaderTemplate", typeof(DataTemplate), typeof(GridViewColumns), new PropertyMetadata(null, OnSettingChanged));

    public static IEnumerable? GetColumnsSource(DependencyObject d) => (IEnumerable?)d.GetValue(ColumnsSourceProperty);

    public static void SetColumnsSource(DependencyObject d, IEnumerable? value) => d.SetValue(ColumnsSourceProperty, value);

    public static GridViewCellDataContextSelector? GetCellDataContextSelector(DependencyObject d) =>
        (GridViewCellDataContextSelector?)d.GetValue(CellDataContextSelectorProperty);

    public static void SetCellDataContextSelector(DependencyObject d, GridViewCellDataContextSelector? value) =>
        d.SetValue(CellDataContextSelectorProperty, value);

    public static DataTemplateSelector? GetCellTemplateSelector(DependencyObject d) => (DataTemplateSelector?)d.GetValue(CellTemplateSelectorProperty);

    public static void SetCellTemplateSelector(DependencyObject d, DataTemplateSelector? value) => d.SetValue(CellTemplateSelectorProperty, value);

    public static DataTemplate? GetHeaderTemplate(DependencyObject d) => (DataTemplate?)d.GetValue(HeaderTemplateProperty);

    public static void SetHeaderTemplate(DependencyObject d, DataTemplate? value) => d.SetValue(HeaderTemplateProperty, value);

    private static void OnColumnsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not GridView gridView)
        {
            return;
        }

        if (e.OldValue is INotifyCollectionChanged oldCollection && s_handlers.TryGetValue(gridView, out var handler))
        {
            oldCollection.CollectionChanged -= handler;
            s_handlers.Remove(gridView);
        }

        if (e.NewValue is INotifyCollectionChanged newCollection)
        {
            NotifyCollectionChangedEventHandler newHandler = (_, _) => BuildColumns(gridView);
            newCollection.CollectionChanged += newHandler;
            s_handlers.AddOrUpdate(gridView, newHandler);
        }

        BuildColumns(gridView);
    }

    private static void OnSettingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is GridView gridView && GetColumnsSource(gridView) != null)
        {
            BuildColumns(gridView);
        }
    }

    private static void BuildColumns(GridView gridView)
    {
        foreach (var column in gridView.Columns)
        {
            ((INotifyPropertyChanged)column).PropertyChanged -= OnColumnPropertyChanged;
            if (s_columnInfos.TryGetValue(column, out var oldInfo) && oldInfo is GridViewColumnInfo oldColumnInfo)
            {
                oldColumnInfo.ActualWidth = double.NaN;
            }
        }

        gridView.Columns.Clear();

        var source = GetColumnsSource(gridView);
        if (source == null)
        {
            return;
        }

        var headerTemplate = GetHeaderTemplate(gridView);
        foreach (var info in source.OfType<IGridViewColumnInfo>())
        {
            var column = new GridViewColumn
            {
                HeaderTemplate = headerTemplate,
                CellTemplate = CreateCellTemplate(gridView, info),
            };
            if (headerTemplate != null)
            {
                column.Header = info;
            }
            else
            {
                BindingOperations.SetBinding(column, GridViewColumn.HeaderProperty, new Binding(nameof(IGridViewColumnInfo.Name)) { Source = info });
            }

            BindingOperations.SetBinding(column, GridViewColumn.WidthProperty,
                new Binding(nameof(IGridViewColumnInfo.Width)) { Source = info, Mode = BindingMode.TwoWay });
            s_columnInfos.AddOrUpdate(column, info);
            ((INotifyPropertyChanged)column).PropertyChanged += OnColumnPropertyChanged;
            gridView.Columns.Add(column);
        }
    }

    private static DataTemplate CreateCellTemplate(GridView gridView, IGridViewColumnInfo info)
    {
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.ContentProperty,
            new Binding { Converter = new CellDataContextConverter(GetCellDataContextSelector(gridView), info) });
        var templateSelector = GetCellTemplateSelector(gridView);
        if (templateSelector != null)
        {
            presenter.SetValue(ContentPresenter.ContentTemplateSelectorProperty, templateSelector);
        }

        var template = new DataTemplate { VisualTree = presenter };
        template.Seal();
        return template;
    }

    private static void OnColumnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GridViewColumn.ActualWidth) && sender is GridViewColumn column && s_columnInfos.TryGetValue(column, out var info) && info is GridViewColumnInfo columnInfo)
        {
            columnInfo.ActualWidth = column.ActualWidth;
        }
    }

    /// <summary>
    /// Turns the row item into the data context of the cell of one column.
    /// </summary>
    private sealed class CellDataContextConverter : IValueConverter
    {
        public CellDataContextConverter(GridViewCellDataContextSelector? selector, IGridViewColumnInfo columnInfo)
        {
            m_selector = selector;
            m_columnInfo = columnInfo;
        }

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null || m_selector == null ? value : m_selector(value, m_columnInfo);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        private readonly GridViewCellDataContextSelector? m_selector;
        private readonly IGridViewColumnInfo m_columnInfo;
    }

    private static readonly ConditionalWeakTable<GridViewColumn, IGridViewColumnInfo> s_columnInfos = new();
    private static readonly ConditionalWeakTable<GridView, NotifyCollectionChangedEventHandler> s_handlers = new();
}
