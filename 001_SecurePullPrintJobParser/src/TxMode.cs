using System;

namespace SecurePullPrint.JobParser
{
    /// <summary>
    /// TxMode Attribute
    /// </summary>
    public enum TxMode
    {
        eOpaque = 0,
        eTransparent = 1,
    }
}
