/*
 * Bit flags that combine, so Copies | Duplex equals 3.
 */
using System;

namespace SecurePullPrint.JobParser
{
    [Flags]
    public enum JobModificationCapabilities
    {
        None = 0,
        Copies = 1,
        Duplex = 2,
        MonoSupport = 4,
    }
}
