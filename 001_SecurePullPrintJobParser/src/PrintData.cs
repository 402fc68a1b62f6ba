/*
 * Holds a run of bytes that needed no parsing. GetBytes returns the same list it was given, not a
 * copy, and a null list is rejected.
 */
using System;
using System.Collections.Generic;

namespace SecurePullPrint.JobParser
{
    public class PrintData : IPrintCommand
    {
        private readonly List<byte> _bytes;

        public PrintData(List<byte> bytes)
        {
            this._bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
        }

        public List<byte> GetBytes()
        {
            return _bytes;
        }

        public override string ToString()
        {
            return $"PrintData {_bytes.Count} bytes";
        }
    }
}
