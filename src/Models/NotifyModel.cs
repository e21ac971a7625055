using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ReSI.Models
{
    /// <summary>
    /// Base of every model and view model. PropertyChanged serves the bindings; ObjectChanged
    /// tells that something in a config object graph changed, which the auto-save listens to.
    /// Child objects are chained up by hooking their ObjectChanged to RaiseObjectChanged.
    /// </summary>
    public class NotifyModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler ObjectChanged;

        /// <summary>
        /// Assigns the value if it differs, raises PropertyChanged and, if asked, ObjectChanged.
        /// </summary>
        /// <returns>false if the value was equal and nothing happened</returns>
        protected bool Set<T>(ref T field, T value, bool raiseObjectChanged = true, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            RaisePropertyChanged(propertyName, raiseObjectChanged);
            return true;
        }

        protected void RaisePropertyChanged(string propertyName, bool raiseObjectChanged = false)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
            if (raiseObjectChanged)
                RaiseObjectChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-raises ObjectChanged with the original sender, so a child's change reaches the root.
        /// </summary>
        protected void RaiseObjectChanged(object sender, EventArgs e)
        {
            var handler = ObjectChanged;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// CollectionChanged handler of a child list: chains the ObjectChanged of added items,
        /// unchains removed ones, and reports the change of the list itself.
        /// </summary>
        protected void UpdateListEvents<T>(object sender, NotifyCollectionChangedEventArgs e) where T : NotifyModel
        {
            if (e.OldItems != null)
            {
                foreach (T item in e.OldItems)
                    item.ObjectChanged -= RaiseObjectChanged;
            }
            if (e.NewItems != null)
            {
                foreach (T item in e.NewItems)
                {
                    item.ObjectChanged -= RaiseObjectChanged;
                    item.ObjectChanged += RaiseObjectChanged;
                }
            }
            RaiseObjectChanged(sender, EventArgs.Empty);
        }
    }
}
