namespace ReSI.Models
{
    /// <summary>
    /// Ordered from the most to the least verbose: filters compare with &gt;=.
    /// </summary>
    public enum LoggingSeverity
    {
        Debug,
        Info,
        Error
    }
}
