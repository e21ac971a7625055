// Stand-in for Xceed.Wpf.AvalonDock.DocumentClosedEventArgs (Extended WPF Toolkit): the document
// the user closed.
using System;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    /// <summary>
    /// Data of DockingManager.DocumentClosed.
    /// </summary>
    public class DocumentClosedEventArgs : EventArgs
    {
        public DocumentClosedEventArgs(LayoutDocument document)
        {
            Document = document;
        }

        /// <summary>The closed document; its Content is the item of DocumentsSource.</summary>
        public LayoutDocument Document { get; private set; }
    }
}
