namespace ReSI.SSH
{
    /// <summary>
    /// The rendezvous server's API version, from the VERSION attribute of its XML documents
    /// (SshApiVersion.FromXml). Declared oldest to newest, so comparisons and the numeric value
    /// order them; an unknown version counts as the newest. The aliases name the version from
    /// which a feature exists.
    /// </summary>
    public enum ApiVersion
    {
        Version10 = 0,
        Version11 = 1,
        Version12 = 2,
        Version54 = 3,
        Version55 = 4,
        Version60 = 5,
        Version61 = 6,
        Version70 = 7,
        Version71 = 8,
        Version72 = 9,
        Version73 = 10,

        /// <summary>Dates as Unix time in TRANSFERS (XmlHelper.GetDateTimeFromXml).</summary>
        V1 = Version11,

        /// <summary>Dates as Unix time in RECORDINGS (XmlHelper.GetDateTimeFromXml).</summary>
        version_1_8_14 = Version11,

        /// <summary>"status sha1" exists.</summary>
        Version2 = Version12,

        /// <summary>A forwarding's recording is read from ACCESS.</summary>
        ApiV3 = Version54
    }
}
