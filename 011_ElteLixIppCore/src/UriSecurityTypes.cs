namespace ElteLix.IppCore
{
    /// <summary>
    /// Values are implicit, so None is 0 and the default; inserting or reordering members changes
    /// stored or compared numbers.
    /// </summary>
    public enum UriSecuritySupportedKeyword {
        None,
        Ssl3,
        Tls,
    }

    public enum UserAuthenciationMode {
        None,      // no authentication

        Basic,     // RFC1945 section 11.

        UrlEmbedded,       // in the URL user-id and password are seperated by @, as specified
                            // in RFC3986 section 3.2
    }

    /// <summary>
    /// Completed is 0, so an unset field selects completed jobs.
    /// </summary>
    public enum WhichJobsKeyword {
        Completed,
        NotCompleted,
        Aborted,
        All,
        Canceled,
        Fetchable,
        Pending,
        PendingHeld,
        Processing,
        ProcessingStopped,
        ProofPrint,
        Saved,
    }
}
