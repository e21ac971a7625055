// Stand-in for Xceed.Wpf.AvalonDock.DockingManager (Extended WPF Toolkit): no docking, floating or
// drag and drop. The items of AnchorablesSource are shown one below the other in a side panel, the
// items of DocumentsSource as closable tabs beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    /// <summary>
    /// Shows each item of DocumentsSource and AnchorablesSource through the DataTemplate whose
    /// DataType is the item's type, found in the resources as usual.
    /// The root element of an item's template names the item with the attached properties
    /// DockingManager.ContentId (the name in a saved layout) and DockingManager.Title (its header).
    /// </summary>
    /// <example>
    /// <code>
    /// &lt;DataTemplate DataType="{x:Type vm:LoggingViewModel}"&gt;
    ///     &lt;uc:LoggingView xcad:DockingManager.ContentId="Logging" xcad:DockingManager.Title="{Binding Title}" /&gt;
    /// &lt;/DataTemplate&gt;
    /// </code>
    /// </example>
    public class DockingManager : Control
    {
        #region Dependency properties

        public static readonly DependencyProperty DocumentsSourceProperty =
            DependencyProperty.Register("DocumentsSource", typeof(IEnumerable), typeof(DockingManager),
                                        new FrameworkPropertyMetadata(null, OnDocumentsSourceChanged));

        public static readonly DependencyProperty AnchorablesSourceProperty =
            DependencyProperty.Register("AnchorablesSource", typeof(IEnumerable), typeof(DockingManager),
                                        new FrameworkPropertyMetadata(null, OnAnchorablesSourceChanged));

        public static readonly DependencyProperty ActiveContentProperty =
            DependencyProperty.Register("ActiveContent", typeof(object), typeof(DockingManager),
                                        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                                                      OnActiveContentChanged));

        /// <summary>
        /// Set on the root element of an item's template: the item's name in a saved layout.
        /// </summary>
        public static readonly DependencyProperty ContentIdProperty =
            DependencyProperty.RegisterAttached("ContentId", typeof(string), typeof(DockingManager),
                                                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Set on the root element of an item's template: the text of the item's header.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.RegisterAttached("Title", typeof(string), typeof(DockingManager),
                                                new FrameworkPropertyMetadata(null));

        /// <summary>The items shown as closable tabs.</summary>
        public IEnumerable DocumentsSource
        {
            get { return (IEnumerable)GetValue(DocumentsSourceProperty); }
            set { SetValue(DocumentsSourceProperty, value); }
        }

        /// <summary>The items shown in the side panel.</summary>
        public IEnumerable AnchorablesSource
        {
            get { return (IEnumerable)GetValue(AnchorablesSourceProperty); }
            set { SetValue(AnchorablesSourceProperty, value); }
        }

        /// <summary>
        /// The item the user works in: the selected tab, or the item that holds the keyboard focus.
        /// Setting it selects that item's tab.
        /// </summary>
        public object ActiveContent
        {
            get { return GetValue(ActiveContentProperty); }
            set { SetValue(ActiveContentProperty, value); }
        }

        public static string GetContentId(DependencyObject element)
        {
            return (string)element.GetValue(ContentIdProperty);
        }

        public static void SetContentId(DependencyObject element, string value)
        {
            element.SetValue(ContentIdProperty, value);
        }

        public static string GetTitle(DependencyObject element)
        {
            return (string)element.GetValue(TitleProperty);
        }

        public static void SetTitle(DependencyObject element, string value)
        {
            element.SetValue(TitleProperty, value);
        }

        #endregion

        /// <summary>
        /// Raised after the user closed a document's tab. The item stays in DocumentsSource until
        /// the handler removes it.
        /// </summary>
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        #region Fields

        private readonly Grid _root = new Grid();
        private readonly Grid _anchorablesPanel = new Grid();
        private readonly TabControl _documentTabs = new TabControl();
        private readonly List<ItemHost> _documents = new List<ItemHost>();
        private readonly List<ItemHost> _anchorables = new List<ItemHost>();
        private bool _syncing;

        #endregion

        static DockingManager()
        {
            // No default style exists, so the control keeps no template and shows _root.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DockingManager), new FrameworkPropertyMetadata(typeof(DockingManager)));
        }

        public DockingManager()
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _root.Children.Add(_anchorablesPanel);
            var splitter = new GridSplitter
            {
                Width = 5,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext
            };
            Grid.SetColumn(splitter, 1);
            _root.Children.Add(splitter);
            Grid.SetColumn(_documentTabs, 2);
            _root.Children.Add(_documentTabs);

            _documentTabs.SelectionChanged += DocumentTabs_SelectionChanged;

            AddLogicalChild(_root);
            AddVisualChild(_root);

            Loaded += (sender, args) =>
            {
                foreach (ItemHost host in _documents.Concat(_anchorables))
                    Realize(host);
            };
        }

        #region Visual and logical tree

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");
            return _root;
        }

        protected override IEnumerator LogicalChildren
        {
            get { return new object[] { _root }.GetEnumerator(); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _root.Measure(constraint);
            return _root.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        #endregion

        #region Sources

        private static void OnDocumentsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var manager = (DockingManager)d;
            MoveHandler(e, manager.Documents_CollectionChanged);
            manager.SyncDocuments();
        }

        private static void OnAnchorablesSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var manager = (DockingManager)d;
            MoveHandler(e, manager.Anchorables_CollectionChanged);
            manager.SyncAnchorables();
        }

        /// <summary>
        /// Moves the change handler from the old source collection to the new one.
        /// </summary>
        private static void MoveHandler(DependencyPropertyChangedEventArgs e, NotifyCollectionChangedEventHandler handler)
        {
            var oldCollection = e.OldValue as INotifyCollectionChanged;
            if (oldCollection != null)
                oldCollection.CollectionChanged -= handler;
            var newCollection = e.NewValue as INotifyCollectionChanged;
            if (newCollection != null)
                newCollection.CollectionChanged += handler;
        }

        private void Documents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SyncDocuments();
        }

        private void Anchorables_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SyncAnchorables();
        }

        /// <summary>
        /// Makes the tabs follow DocumentsSource: new items get a tab, removed items lose theirs,
        /// and the tabs keep the order of the source.
        /// </summary>
        private void SyncDocuments()
        {
            bool activeRemoved;
            _syncing = true;
            try
            {
                activeRemoved = Sync(DocumentsSource, _documents, () => new LayoutDocument());
                for (int i = 0; i < _documents.Count; i++)
                {
                    if (i < _documentTabs.Items.Count && ReferenceEquals(_documentTabs.Items[i], _documents[i].Container))
                        continue;
                    _documentTabs.Items.Remove(_documents[i].Container);
                    _documentTabs.Items.Insert(i, _documents[i].Container);
                }
                while (_documentTabs.Items.Count > _documents.Count)
                    _documentTabs.Items.RemoveAt(_documentTabs.Items.Count - 1);
            }
            finally
            {
                _syncing = false;
            }
            AfterSync(activeRemoved);
        }

        /// <summary>
        /// Makes the side panel follow AnchorablesSource, one row per item in the order of the source.
        /// </summary>
        private void SyncAnchorables()
        {
            var before = _anchorables.ToList();
            bool activeRemoved = Sync(AnchorablesSource, _anchorables, () => new LayoutAnchorable());
            if (!before.SequenceEqual(_anchorables))
            {
                _anchorablesPanel.Children.Clear();
                _anchorablesPanel.RowDefinitions.Clear();
                for (int i = 0; i < _anchorables.Count; i++)
                {
                    if (i > 0)
                    {
                        _anchorablesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        var splitter = new GridSplitter
                        {
                            Height = 5,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            ResizeDirection = GridResizeDirection.Rows,
                            ResizeBehavior = GridResizeBehavior.PreviousAndNext
                        };
                        Grid.SetRow(splitter, _anchorablesPanel.RowDefinitions.Count - 1);
                        _anchorablesPanel.Children.Add(splitter);
                    }
                    _anchorablesPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    Grid.SetRow(_anchorables[i].Container, _anchorablesPanel.RowDefinitions.Count - 1);
                    _anchorablesPanel.Children.Add(_anchorables[i].Container);
                }
            }
            AfterSync(activeRemoved);
        }

        /// <summary>
        /// Brings hosts in line with the source. Returns whether the host of ActiveContent was removed.
        /// </summary>
        private bool Sync(IEnumerable source, List<ItemHost> hosts, Func<LayoutContent> createModel)
        {
            List<object> items = source == null ? new List<object>() : source.Cast<object>().ToList();
            bool activeRemoved = false;
            var result = new List<ItemHost>();
            foreach (object item in items)
            {
                ItemHost host = hosts.FirstOrDefault(h => Equals(h.Model.Content, item) && !result.Contains(h));
                if (host == null)
                {
                    LayoutContent model = createModel();
                    model.Content = item;
                    host = CreateHost(model);
                }
                result.Add(host);
            }
            foreach (ItemHost removed in hosts.Where(h => !result.Contains(h)))
            {
                if (ActiveContent != null && Equals(removed.Model.Content, ActiveContent))
                    activeRemoved = true;
            }
            hosts.Clear();
            hosts.AddRange(result);
            return activeRemoved;
        }

        private void AfterSync(bool activeRemoved)
        {
            if (activeRemoved)
            {
                ItemHost selected = SelectedDocumentHost();
                ActiveContent = selected == null ? null : selected.Model.Content;
            }
            else
            {
                SelectActive();
            }

            if (IsLoaded)
            {
                foreach (ItemHost host in _documents.Concat(_anchorables))
                    Realize(host);
            }
        }

        #endregion

        #region Items

        /// <summary>
        /// The shown parts of one item: its layout entry, the presenter of its template, its header
        /// and the element that holds both (a TabItem for a document).
        /// </summary>
        private sealed class ItemHost
        {
            public LayoutContent Model;
            public ContentPresenter Presenter;
            public TextBlock Header;
            public FrameworkElement Container;
            public DependencyObject Root;
        }

        private ItemHost CreateHost(LayoutContent model)
        {
            var host = new ItemHost { Model = model, Header = new TextBlock { VerticalAlignment = VerticalAlignment.Center } };

            host.Presenter = new ContentPresenter { Content = model.Content };
            host.Presenter.Loaded += (sender, args) => Realize(host);

            if (model is LayoutDocument)
            {
                var close = new Button
                {
                    Content = "\u00D7",
                    Padding = new Thickness(4, 0, 4, 0),
                    Margin = new Thickness(6, 0, 0, 0),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Focusable = false,
                    ToolTip = "Close"
                };
                close.Click += (sender, args) => CloseDocument(host);
                var header = new StackPanel { Orientation = Orientation.Horizontal };
                header.Children.Add(host.Header);
                header.Children.Add(close);
                host.Container = new TabItem { Header = header, Content = host.Presenter };
            }
            else
            {
                var header = new Border
                {
                    Background = SystemColors.ControlBrush,
                    Padding = new Thickness(4, 2, 4, 2),
                    Child = host.Header
                };
                host.Header.FontWeight = FontWeights.SemiBold;
                DockPanel.SetDock(header, Dock.Top);
                var panel = new DockPanel();
                panel.Children.Add(header);
                panel.Children.Add(host.Presenter);
                host.Container = panel;
            }

            // The item whose content gets the keyboard focus becomes the active one.
            host.Presenter.IsKeyboardFocusWithinChanged += (sender, args) =>
            {
                if ((bool)args.NewValue && !_syncing)
                    ActiveContent = host.Model.Content;
            };
            return host;
        }

        /// <summary>
        /// Builds the item's template now, also for tabs not shown, so that its header and
        /// ContentId are known.
        /// </summary>
        private void Realize(ItemHost host)
        {
            host.Presenter.ApplyTemplate();
            DependencyObject root = VisualTreeHelper.GetChildrenCount(host.Presenter) > 0
                                        ? VisualTreeHelper.GetChild(host.Presenter, 0)
                                        : null;
            if (root == null || ReferenceEquals(root, host.Root))
                return;
            host.Root = root;
            host.Header.SetBinding(TextBlock.TextProperty, new Binding { Source = root, Path = new PropertyPath(TitleProperty) });
        }

        private void CloseDocument(ItemHost host)
        {
            _documents.Remove(host);
            _syncing = true;
            try
            {
                _documentTabs.Items.Remove(host.Container);
            }
            finally
            {
                _syncing = false;
            }
            if (Equals(host.Model.Content, ActiveContent))
            {
                ItemHost selected = SelectedDocumentHost();
                ActiveContent = selected == null ? null : selected.Model.Content;
            }

            var handler = DocumentClosed;
            if (handler != null)
                handler(this, new DocumentClosedEventArgs((LayoutDocument)host.Model));
        }

        /// <summary>
        /// The layout entries of all open items, documents first, with ContentId and Title read
        /// from their templates.
        /// </summary>
        internal IEnumerable<LayoutContent> GetLayoutContents()
        {
            foreach (ItemHost host in _documents.Concat(_anchorables))
            {
                Realize(host);
                host.Model.ContentId = host.Root == null ? null : GetContentId(host.Root);
                host.Model.Title = host.Root == null ? null : GetTitle(host.Root);
            }
            return _documents.Concat(_anchorables).Select(h => h.Model).ToList();
        }

        #endregion

        #region Active content

        private static void OnActiveContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DockingManager)d).SelectActive();
        }

        private ItemHost SelectedDocumentHost()
        {
            return _documents.FirstOrDefault(h => ReferenceEquals(h.Container, _documentTabs.SelectedItem));
        }

        /// <summary>
        /// Selects the tab of ActiveContent when it is a document.
        /// </summary>
        private void SelectActive()
        {
            ItemHost host = _documents.FirstOrDefault(h => Equals(h.Model.Content, ActiveContent));
            if (host == null || ReferenceEquals(_documentTabs.SelectedItem, host.Container))
                return;
            _syncing = true;
            try
            {
                _documentTabs.SelectedItem = host.Container;
            }
            finally
            {
                _syncing = false;
            }
        }

        private void DocumentTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from selectors inside the documents.
            if (_syncing || !ReferenceEquals(e.OriginalSource, _documentTabs))
                return;
            ItemHost selected = SelectedDocumentHost();
            if (selected != null)
                ActiveContent = selected.Model.Content;
        }

        #endregion
    }
}
