using System;

namespace SecurePullPrint.JobParser
{
    /// <summary>
    /// Printer language named by PJL ENTER LANGUAGE; the names equal the PJL tokens.
    /// NotSpecified (0) stands until an ENTER LANGUAGE line is seen.
    /// </summary>
    public enum PjlPersonality
    {
        NotSpecified = 0,
        PCL,
        PCLXL,
        Unrecognized,
    }
}
