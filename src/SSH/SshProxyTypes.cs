namespace ReSI.SSH
{
    /// <summary>
    /// How SSH connections reach the server; stored as its number in Settings.UseProxy.
    /// </summary>
    public enum SshProxyTypes
    {
        NoProxy = 0,
        SystemProxy = 1,
        ConfiguredProxy = 2
    }
}
