// Stand-in for Xceed.Wpf.AvalonDock.Layout.Serialization.LayoutSerializationCallbackEventArgs
// (Extended WPF Toolkit): asks the caller for the content of a restored layout entry.
using System.ComponentModel;

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    /// <summary>
    /// Data of XmlLayoutSerializer.LayoutSerializationCallback. The handler reads Model.ContentId,
    /// sets Content, or sets Cancel to drop the entry.
    /// </summary>
    public class LayoutSerializationCallbackEventArgs : CancelEventArgs
    {
        public LayoutSerializationCallbackEventArgs(LayoutContent model, object previousContent)
        {
            Model = model;
            Content = previousContent;
        }

        /// <summary>The restored layout entry.</summary>
        public LayoutContent Model { get; private set; }

        /// <summary>The content the entry gets.</summary>
        public object Content { get; set; }
    }
}
