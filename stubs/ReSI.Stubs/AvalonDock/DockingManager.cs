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
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    /// <summary>
    /// Shows each item of DocumentsSource and AnchorablesSource through the DataTemplate whose
    /// DataType is the item's type, found in the resources as usual. Each item gets a LayoutItem
    /// whose style, chosen by LayoutItemContainerStyleSelector, sets its Title (the header) and
    /// ContentId (the name in a saved layout).
    /// </summary>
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

        public static readonly DependencyProperty LayoutItemContainerStyleSelectorProperty =
            DependencyProperty.Register("LayoutItemContainerStyleSelector", typeof(StyleSelector), typeof(DockingManager),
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
        /// The item the user works in: the item of the selected tab. Setting it to a document
        /// selects that item's tab.
        /// </summary>
        public object ActiveContent
        {
            get { return GetValue(ActiveContentProperty); }
            set { SetValue(ActiveContentProperty, value); }
        }

        /// <summary>Chooses the style of each item's LayoutItem from the item of the source.</summary>
        public StyleSelector LayoutItemContainerStyleSelector
        {
            get { return (StyleSelector)GetValue(LayoutItemContainerStyleSelectorProperty); }
            set { SetValue(LayoutItemContainerStyleSelectorProperty, value); }
        }

        #endregion

        /// <summary>
        /// Raised after the user closed a document's tab. The item stays in DocumentsSource until
        /// the handler removes it.
        /// </summary>
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        #region Fields

        private readonly Grid _root = new Grid();
        private readonly UniformGrid _anchorablesPanel = new UniformGrid { Columns = 1 };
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
        /// Makes the tabs follow DocumentsSource: removed items lose their tab, new items get one
        /// at the end.
        /// </summary>
        private void SyncDocuments()
        {
            bool activeRemoved;
            _syncing = true;
            try
            {
                activeRemoved = Sync(DocumentsSource, _documents, () => new LayoutDocument());
                foreach (object tab in _documentTabs.Items.Cast<object>().Where(t => !_documents.Any(h => ReferenceEquals(h.Container, t))).ToList())
                    _documentTabs.Items.Remove(tab);
                foreach (ItemHost host in _documents.Where(h => !_documentTabs.Items.Contains(h.Container)))
                    _documentTabs.Items.Add(host.Container);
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
                foreach (ItemHost host in _anchorables)
                    _anchorablesPanel.Children.Add(host.Container);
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
        }

        #endregion

        #region Items

        /// <summary>
        /// The parts of one item: its layout entry, its LayoutItem (title and ContentId) and the
        /// element that shows its header and content (a TabItem for a document).
        /// </summary>
        private sealed class ItemHost
        {
            public LayoutContent Model;
            public LayoutItem Item;
            public FrameworkElement Container;
        }

        private ItemHost CreateHost(LayoutContent model)
        {
            var host = new ItemHost { Model = model, Item = new LayoutItem(model.Content) };
            StyleSelector selector = LayoutItemContainerStyleSelector;
            if (selector != null)
                host.Item.Style = selector.SelectStyle(model.Content, host.Item);

            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = host.Item });
            var presenter = new ContentPresenter { Content = model.Content };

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
                header.Children.Add(title);
                header.Children.Add(close);
                host.Container = new TabItem { Header = header, Content = presenter };
            }
            else
            {
                var header = new Border
                {
                    Background = SystemColors.ControlBrush,
                    Padding = new Thickness(4, 2, 4, 2),
                    Child = title
                };
                title.FontWeight = FontWeights.SemiBold;
                DockPanel.SetDock(header, Dock.Top);
                var panel = new DockPanel();
                panel.Children.Add(header);
                panel.Children.Add(presenter);
                host.Container = panel;
            }
            return host;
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
        /// The layout entries of all open items, documents first, with the ContentId of their
        /// LayoutItem.
        /// </summary>
        internal IEnumerable<LayoutContent> GetLayoutContents()
        {
            foreach (ItemHost host in _documents.Concat(_anchorables))
                host.Model.ContentId = host.Item.ContentId;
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
