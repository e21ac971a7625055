/*
 * Lists plugins for selection and exposes ActionsPossible, which enables plugin actions only when
 * the application is not read-only.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ReSI.Models;

namespace ReSI.ViewModels
{
    public class PluginsViewModel : NotifyModel
    {
        private Plugin _selectedPlugin;
        private string _filter;
        private bool _actionPossible;

        public ObservableCollection<Plugin> Plugins { get; private set; }

        public Plugin SelectedPlugin
        {
            get { return _selectedPlugin; }
            set
            {
                Set(ref _selectedPlugin, value);

                // On select changed -> enable or disable buttons
                ActionsPossible = ActionsPossible;
            }
        }

        public string Filter
        {
            get { return _filter; }
            set { Set(ref _filter, value); }
        }

        public bool ActionsPossible
        {
            get { return _actionPossible; }
            set
            {
                // The assigned value is ignored and the flag is always recomputed from
                // AppEnvironment.IsReadOnly, so any assignment simply refreshes it; the
                // SelectedPlugin setter relies on this.
                value = !AppEnvironment.IsReadOnly();
                Set(ref _actionPossible, value); 
            }
        }

        public PluginsViewModel(ObservableCollection<Plugin> plugins)
        {
             // Create view model
            Plugins = plugins;
            // Selects the first plugin, or null for an empty list, which also computes
            // ActionsPossible for the first time.
            SelectedPlugin = Plugins.FirstOrDefault();
        }
    }
}
