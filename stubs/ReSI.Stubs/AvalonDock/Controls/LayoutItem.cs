// Stand-in for Xceed.Wpf.AvalonDock.Controls.LayoutItem (Extended WPF Toolkit): what the
// DockingManager makes for each item of DocumentsSource and AnchorablesSource, with its title and
// ContentId, styled by DockingManager.LayoutItemContainerStyleSelector.
using System.Windows;

namespace Xceed.Wpf.AvalonDock.Controls
{
    /// <summary>
    /// One shown item. Its DataContext is the LayoutItem itself, so the bindings of its style reach
    /// the item of the source through Model, as in {Binding Model.Title}.
    /// </summary>
    public class LayoutItem : FrameworkElement
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(LayoutItem), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty ContentIdProperty =
            DependencyProperty.Register("ContentId", typeof(string), typeof(LayoutItem), new FrameworkPropertyMetadata(null));

        internal LayoutItem(object model)
        {
            Model = model;
            DataContext = this;
        }

        /// <summary>The item of DocumentsSource or AnchorablesSource.</summary>
        public object Model { get; private set; }

        /// <summary>The text of the item's header.</summary>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>The name of the item in a saved layout.</summary>
        public string ContentId
        {
            get { return (string)GetValue(ContentIdProperty); }
            set { SetValue(ContentIdProperty, value); }
        }
    }
}
