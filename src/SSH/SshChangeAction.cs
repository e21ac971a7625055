namespace ReSI.SSH
{
    /// <summary>
    /// What a change found in the server's status does to the local configuration.
    /// </summary>
    public enum SshChangeAction
    {
        Add,
        Remove
    }
}
