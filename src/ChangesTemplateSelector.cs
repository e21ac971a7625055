/*
 * Chooses a WPF item template for entries that are KeyValuePair<object, SshChangeAction> values,
 * using the shape of the key. A lone RendezvousConnection key gets its own template. An object[]
 * key must start with a RendezvousConnection and is then matched by the types that follow it. The
 * four template properties must be assigned from outside before use. Any shape that matches none
 * of the cases falls back to the base selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

namespace ReSI
{
    internal class ChangesTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SshConnectionItemTemplate { get; set; }
        public DataTemplate RendezvousConnectionItemTemplate { get; set; }
        public DataTemplate RendezvousConnectionMaintainerItemTemplate { get; set; }
        public DataTemplate SshForwardingItemTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null) return base.SelectTemplate(item, container);

            // Any non-null item that is not this exact KeyValuePair type makes the cast throw
            // InvalidCastException.
            var kvp = (KeyValuePair<object, SSH.SshChangeAction>)item;

            if (kvp.Key is Models.RendezvousConnection)
            {
                return RendezvousConnectionItemTemplate;
            }
            if (!(kvp.Key is object[]))
            {
                return base.SelectTemplate(item, container);
            }
            var objects = (object[])(kvp.Key);
            var objectcount = objects.Count();

            if (!(objects[0] is Models.RendezvousConnection)) return base.SelectTemplate(item, container);
            // This is tested before the length, so a Maintainer at index 1 selects the maintainer
            // template however long the array is.
            if (objects[1] is Models.Maintainer) return RendezvousConnectionMaintainerItemTemplate;
            if (!(objects[1] is SSH.SshConnection)) return base.SelectTemplate(item, container);

            // SSH-Connection after Rendezvous Connection
            if (objectcount == 2) return SshConnectionItemTemplate;

            // SSH-Forwarding after SSH-Connection after Rendezvous Connection
            if (objectcount == 3 && objects[2] is SSH.SshForwarding)
                return SshForwardingItemTemplate;

            // if we come through till here, something strange has happened
            Models.Logging.Debug("ChangesTemplateSelector: Strange object Array (Size: {0})", objectcount);
            return base.SelectTemplate(item, container);
        }
    }
}
