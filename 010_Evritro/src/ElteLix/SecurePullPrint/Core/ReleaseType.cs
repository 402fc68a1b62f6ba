namespace ElteLix.SecurePullPrint.Core
{
    using System;

    /// <summary>
    /// The ways a job may be released; the server sends the names as one comma separated string
    /// (SecureReleaseSettings "ReleaseTypes").
    /// </summary>
    [Flags]
    public enum ReleaseType
    {
        None = 0,
        Mobile = 1,
        Card = 2,
        Desktop = 4
    }
}
