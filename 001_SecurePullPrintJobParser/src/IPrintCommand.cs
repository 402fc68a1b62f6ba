/*
 * A parsed unit of a print job that returns its raw bytes.
 */
using System.Collections.Generic;

namespace SecurePullPrint.JobParser
{
    public interface IPrintCommand
    {
        List<byte> GetBytes();
    }
}
