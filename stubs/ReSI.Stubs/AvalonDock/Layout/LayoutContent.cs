// Stand-in for Xceed.Wpf.AvalonDock.Layout.LayoutContent, LayoutDocument and LayoutAnchorable
// (Extended WPF Toolkit): the layout entry of one item shown by the DockingManager.
namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// One item in the layout: its content (the item of DocumentsSource or AnchorablesSource) and
    /// the ContentId that names it in a saved layout.
    /// </summary>
    public abstract class LayoutContent
    {
        /// <summary>The item shown.</summary>
        public object Content { get; set; }

        /// <summary>The name of the item in a saved layout.</summary>
        public string ContentId { get; set; }
    }

    /// <summary>
    /// A layout entry of DocumentsSource: shown as a closable tab.
    /// </summary>
    public class LayoutDocument : LayoutContent
    {
    }

    /// <summary>
    /// A layout entry of AnchorablesSource: shown in the side panel.
    /// </summary>
    public class LayoutAnchorable : LayoutContent
    {
    }
}
