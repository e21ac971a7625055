// Test-only stand-in for the part of WPF's PresentationFramework that ReSI's SSH code reaches
// under Mono, which has no WPF: the running Application with its dispatcher and main window,
// whose DataContext is the MainWindowViewModel. Nothing is shown.

using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public Application()
        {
            Current = this;
            Properties = new Hashtable();
            Resources = new ResourceDictionary();
        }

        public static Application Current { get; private set; }

        public Window MainWindow { get; set; }

        public IDictionary Properties { get; private set; }

        public ResourceDictionary Resources { get; set; }
    }

    public class FrameworkElement : DispatcherObject
    {
        public object DataContext { get; set; }
    }

    public class Window : FrameworkElement
    {
    }

    namespace Controls
    {
        /// <summary>Base of controls that windows hold as fields.</summary>
        public class Control : FrameworkElement
        {
        }

        public class TextBox : Control
        {
        }
    }

    public class ResourceDictionary
    {
        public ResourceDictionary()
        {
            MergedDictionaries = new Collection<ResourceDictionary>();
        }

        public Collection<ResourceDictionary> MergedDictionaries { get; private set; }

        public Uri Source { get; set; }
    }
}
