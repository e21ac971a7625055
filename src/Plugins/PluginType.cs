namespace ReSI.Plugins
{
    /// <summary>
    /// What a plugin brings, as its info file's type attribute names it: launch commands
    /// ("commands") or a theme ("theme").
    /// </summary>
    public enum PluginType
    {
        Command,
        Theme
    }
}
