// Replacement standing in for the AvalonDock library, written from its callers in this repository.

using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using AvalonDock.Controls;
using AvalonDock.Layout;

namespace AvalonDock;

/// <summary>
/// Docking control showing the items of <see cref="DocumentsSource"/> as documents and those of
/// <see cref="AnchorablesSource"/> as tool panes. Each pane of its <see cref="Layout"/> is a tab control
/// (tool panes in a column on the left, documents beside them); a tab's header is the Title of its item
/// and its content the item, shown through the data templates in scope. Each item added to a source is
/// placed by <see cref="LayoutUpdateStrategy"/> when it does so, else in the first pane of its kind
/// (one is added to the layout when there is none). A document's tab has a close button running the
/// CloseCommand that <see cref="LayoutItemContainerStyle"/> gives its <see cref="LayoutItem"/>.
/// Floating, auto-hiding and dragging panes around are not supported.
/// </summary>
[ContentProperty(nameof(Layout))]
public class DockingManager : Decorator
{
    public DockingManager()
    {
        m_toolPanes = new UniformGrid { Columns = 1 };
        m_documentPanes = new UniformGrid { Columns = 1 };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(m_documentPanes, 2);
        grid.Children.Add(m_toolPanes);
        grid.Children.Add(splitter);
        grid.Children.Add(m_documentPanes);
        Child = grid;

        Layout = new LayoutRoot();
    }

    #region Properties

    public static readonly DependencyProperty DocumentsSourceProperty = DependencyProperty.Register(
        nameof(DocumentsSource), typeof(IEnumerable), typeof(DockingManager),
        new PropertyMetadata(null, (d, e) => ((DockingManager)d).OnSourceChanged(e, isDocuments: true)));

    public static readonly DependencyProperty AnchorablesSourceProperty = DependencyProperty.Register(
        nameof(AnchorablesSource), typeof(IEnumerable), typeof(DockingManager),
        new PropertyMetadata(null, (d, e) => ((DockingManager)d).OnSourceChanged(e, isDocuments: false)));

    public static readonly DependencyProperty ActiveContentProperty = DependencyProperty.Register(
        nameof(ActiveContent), typeof(object), typeof(DockingManager),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((DockingManager)d).OnActiveContentChanged(e.NewValue)));

    /// <summary>
    /// The items shown as documents.
    /// </summary>
    public IEnumerable? DocumentsSource
    {
        get => (IEnumerable?)GetValue(DocumentsSourceProperty);
        set => SetValue(DocumentsSourceProperty, value);
    }

    /// <summary>
    /// The items shown as tool panes.
    /// </summary>
    public IEnumerable? AnchorablesSource
    {
        get => (IEnumerable?)GetValue(AnchorablesSourceProperty);
        set => SetValue(AnchorablesSourceProperty, value);
    }

    /// <summary>
    /// The item of the tab last selected or focused; setting it selects the tab of that item.
    /// </summary>
    public object? ActiveContent
    {
        get => GetValue(ActiveContentProperty);
        set => SetValue(ActiveContentProperty, value);
    }

    /// <summary>
    /// Places the documents and tool panes added; null leaves each in the first pane of its kind.
    /// </summary>
    public ILayoutUpdateStrategy? LayoutUpdateStrategy
    {
        get => m_layoutUpdateStrategy;
        set
        {
            m_layoutUpdateStrategy = value;
            ReplaceContents();
        }
    }

    /// <summary>
    /// Style of the <see cref="LayoutItem"/> a document's close button acts through.
    /// </summary>
    public Style? LayoutItemContainerStyle { get; set; }

    /// <summary>
    /// The panes of documents and tool panes.
    /// </summary>
    public LayoutRoot Layout
    {
        get => m_layout;
        set
        {
            if (m_layout != null)
            {
                m_layout.Children.CollectionChanged -= OnLayoutChildrenChanged;
            }

            m_layout = value;
            m_layout.Children.CollectionChanged += OnLayoutChildrenChanged;
            ReplaceContents();
            BuildPaneViews();
        }
    }

    #endregion
    #region Sources

    private void OnSourceChanged(DependencyPropertyChangedEventArgs e, bool isDocuments)
    {
        NotifyCollectionChangedEventHandler handler = isDocuments ? OnDocumentsCollectionChanged : OnAnchorablesCollectionChanged;
        if (e.OldValue is INotifyCollectionChanged oldCollection)
        {
            oldCollection.CollectionChanged -= handler;
        }

        if (e.NewValue is INotifyCollectionChanged newCollection)
        {
            newCollection.CollectionChanged += handler;
        }

        SyncContents((IEnumerable?)e.NewValue, isDocuments);
    }

    private void OnDocumentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => SyncContents(DocumentsSource, isDocuments: true);

    private void OnAnchorablesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => SyncContents(AnchorablesSource, isDocuments: false);

    /// <summary>
    /// Removes the documents (or tool panes) whose items left the source and places those of new items.
    /// </summary>
    private void SyncContents(IEnumerable? source, bool isDocuments)
    {
        var items = source?.Cast<object>().ToList() ?? new List<object>();
        foreach (var (item, content) in m_contents.Where(pair => (pair.Value is LayoutDocument) == isDocuments).ToList())
        {
            if (!items.Contains(item))
            {
                RemoveContent(content);
                m_contents.Remove(item);
            }
        }

        foreach (var item in items.Where(item => !m_contents.ContainsKey(item)))
        {
            m_contents.Add(item, isDocuments ? InsertDocument(item) : InsertAnchorable(item));
        }

        OnActiveContentChanged(ActiveContent);
    }

    /// <summary>
    /// Places all documents and tool panes anew, e.g. once the layout or the strategy changed.
    /// </summary>
    private void ReplaceContents()
    {
        foreach (var content in m_contents.Values)
        {
            RemoveContent(content);
        }

        m_contents.Clear();
        SyncContents(DocumentsSource, isDocuments: true);
        SyncContents(AnchorablesSource, isDocuments: false);
    }

    private LayoutDocument InsertDocument(object item)
    {
        var document = new LayoutDocument { Content = item };
        var destination = FirstPane<LayoutDocumentPane>();
        if (LayoutUpdateStrategy?.BeforeInsertDocument(m_layout, document, destination) != true)
        {
            destination.Children.Add(document);
        }

        LayoutUpdateStrategy?.AfterInsertDocument(m_layout, document);
        return document;
    }

    private LayoutAnchorable InsertAnchorable(object item)
    {
        var anchorable = new LayoutAnchorable { Content = item };
        var destination = FirstPane<LayoutAnchorablePane>();
        if (LayoutUpdateStrategy?.BeforeInsertAnchorable(m_layout, anchorable, destination) != true)
        {
            destination.Children.Add(anchorable);
        }

        LayoutUpdateStrategy?.AfterInsertAnchorable(m_layout, anchorable);
        return anchorable;
    }

    /// <summary>
    /// The first pane of type <typeparamref name="T"/> in the layout, added when there is none.
    /// </summary>
    private T FirstPane<T>() where T : LayoutElement, new()
    {
        var pane = m_layout.Descendents().OfType<T>().FirstOrDefault();
        if (pane == null)
        {
            pane = new T();
            m_layout.Children.Add(pane);
        }

        return pane;
    }

    private static void RemoveContent(LayoutContent content)
    {
        switch (content)
        {
            case LayoutDocument document when document.Parent is LayoutDocumentPane documentPane:
                documentPane.Children.Remove(document);
                break;
            case LayoutAnchorable anchorable when anchorable.Parent is LayoutAnchorablePane anchorablePane:
                anchorablePane.Children.Remove(anchorable);
                break;
        }
    }

    #endregion
    #region Views

    private void OnLayoutChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e) => BuildPaneViews();

    /// <summary>
    /// Makes a tab control for each pane of the layout.
    /// </summary>
    private void BuildPaneViews()
    {
        m_toolPanes.Children.Clear();
        m_documentPanes.Children.Clear();
        foreach (var element in m_layout.Descendents())
        {
            switch (element)
            {
                case LayoutDocumentPane documentPane:
                    m_documentPanes.Children.Add(CreatePaneView(documentPane.Children, isDocuments: true));
                    break;
                case LayoutAnchorablePane anchorablePane:
                    m_toolPanes.Children.Add(CreatePaneView(anchorablePane.Children, isDocuments: false));
                    break;
            }
        }

        OnActiveContentChanged(ActiveContent);
    }

    /// <summary>
    /// Makes the tab control of a pane. Selecting a document, or focusing any tab, makes its item the
    /// active content.
    /// </summary>
    private TabControl CreatePaneView<T>(LayoutElementCollection<T> contents, bool isDocuments) where T : LayoutContent
    {
        var header = new FrameworkElementFactory(typeof(DockPanel));
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding("Content.Title"));
        if (isDocuments)
        {
            var close = new FrameworkElementFactory(typeof(Button));
            close.SetValue(DockPanel.DockProperty, Dock.Right);
            close.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
            close.SetValue(ContentControl.ContentProperty, "×");
            close.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnCloseDocumentClick));
            header.AppendChild(close);
        }

        header.AppendChild(title);
        var body = new FrameworkElementFactory(typeof(ContentPresenter));
        body.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(LayoutContent.Content)));

        var tabControl = new TabControl
        {
            ItemsSource = contents,
            ItemTemplate = new DataTemplate { VisualTree = header },
            ContentTemplate = new DataTemplate { VisualTree = body },
        };

        // A pane without contents is not shown.
        void UpdateVisibility() => tabControl.Visibility = contents.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        contents.CollectionChanged += (_, _) => UpdateVisibility();
        UpdateVisibility();

        tabControl.SelectionChanged += (_, e) =>
        {
            if (isDocuments && e.OriginalSource == tabControl && tabControl.SelectedItem is LayoutContent content)
            {
                ActiveContent = content.Content;
            }
        };
        tabControl.GotKeyboardFocus += (_, _) =>
        {
            if (tabControl.SelectedItem is LayoutContent content)
            {
                ActiveContent = content.Content;
            }
        };
        return tabControl;
    }

    private void OnCloseDocumentClick(object sender, RoutedEventArgs e)
    {
        var item = new LayoutItem(((LayoutContent)((FrameworkElement)sender).DataContext).Content, LayoutItemContainerStyle);
        if (item.CloseCommand?.CanExecute(null) == true)
        {
            item.CloseCommand.Execute(null);
        }
    }

    private void OnActiveContentChanged(object? activeContent)
    {
        if (activeContent == null || !m_contents.TryGetValue(activeContent, out var content))
        {
            return;
        }

        foreach (var tabControl in m_documentPanes.Children.OfType<TabControl>().Concat(m_toolPanes.Children.OfType<TabControl>()))
        {
            if (tabControl.Items.Contains(content))
            {
                tabControl.SelectedItem = content;
            }
        }
    }

    #endregion

    private LayoutRoot m_layout = null!;
    private ILayoutUpdateStrategy? m_layoutUpdateStrategy;
    private readonly Dictionary<object, LayoutContent> m_contents = new();
    private readonly UniformGrid m_toolPanes;
    private readonly UniformGrid m_documentPanes;
}
