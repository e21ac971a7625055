// Stand-in for Xceed.Wpf.AvalonDock.Layout.Serialization.XmlLayoutSerializer (Extended WPF Toolkit):
// the saved layout is only the list of open items (their ContentIds and kind).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    /// <summary>
    /// Writes the open items of a DockingManager as XML and reads them back. On reading, each entry
    /// is handed to LayoutSerializationCallback, whose handler supplies the content (and puts it
    /// into DocumentsSource or AnchorablesSource, which is what the DockingManager shows).
    /// </summary>
    public class XmlLayoutSerializer
    {
        private const string RootName = "LayoutRoot";
        private const string DocumentName = "LayoutDocument";
        private const string AnchorableName = "LayoutAnchorable";

        private readonly DockingManager _manager;

        public XmlLayoutSerializer(DockingManager manager)
        {
            if (manager == null)
                throw new ArgumentNullException("manager");
            _manager = manager;
        }

        /// <summary>
        /// Raised for each entry read by Deserialize.
        /// </summary>
        public event EventHandler<LayoutSerializationCallbackEventArgs> LayoutSerializationCallback;

        /// <summary>
        /// Writes every open item that has a ContentId: documents first, then anchorables.
        /// </summary>
        public void Serialize(TextWriter writer)
        {
            var root = new XElement(RootName);
            foreach (LayoutContent content in _manager.GetLayoutContents().Where(c => !string.IsNullOrEmpty(c.ContentId)))
            {
                root.Add(new XElement(content is LayoutDocument ? DocumentName : AnchorableName,
                                      new XAttribute("ContentId", content.ContentId)));
            }
            new XDocument(root).Save(writer);
        }

        /// <summary>
        /// Reads the entries in their saved order (at any depth below the root) and raises
        /// LayoutSerializationCallback for each.
        /// </summary>
        public void Deserialize(TextReader reader)
        {
            XDocument document = XDocument.Load(reader);
            if (document.Root == null || document.Root.Name != RootName)
                throw new InvalidDataException("Not a layout: the root element must be " + RootName + ".");

            foreach (XElement element in document.Root.Descendants())
            {
                LayoutContent model;
                if (element.Name == DocumentName)
                    model = new LayoutDocument();
                else if (element.Name == AnchorableName)
                    model = new LayoutAnchorable();
                else
                    continue;

                model.ContentId = (string)element.Attribute("ContentId");

                var args = new LayoutSerializationCallbackEventArgs(model, null);
                var handler = LayoutSerializationCallback;
                if (handler != null)
                    handler(this, args);
            }
        }
    }
}
