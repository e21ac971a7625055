/*
 * Carries both versions to an upgrade prompt. DoUpgrade starts false, so a handler must opt in.
 */
using System;

namespace ReSI.Plugins
{
    public class PluginUpgradeEventArgs : EventArgs
    {
        public bool DoUpgrade { get; set; }
        public string PluginName { get; set; }
        public Version OldVersion { get; set; }
        public Version NewVersion { get; set; }
    }
}
