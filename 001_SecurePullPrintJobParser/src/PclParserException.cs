/*
 * A parse failure carrying the bytes read since the last yielded command (OffloadedBytes) and the
 * stream where parsing stopped (LeftoverStream), so the unparsed input stays reachable.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.IO;

namespace SecurePullPrint.JobParser
{
    [Serializable]
    class PclParserException : Exception
    {
        public List<byte> OffloadedBytes { get; set; } = new List<byte>();
        public Stream LeftoverStream { get; set; }

        public PclParserException(string message, Exception innerException)
          : base(message, innerException)
        {
        }

        /// <summary>
        /// Only OffloadedBytes is serialized. A null stored value becomes an empty list, and
        /// LeftoverStream is not restored.
        /// </summary>
        protected PclParserException(SerializationInfo info, StreamingContext context)
          :base(info, context)
        {
            OffloadedBytes = info.GetValue
              (nameof(OffloadedBytes), typeof(List<byte>)) as List<byte> ?? new List<byte>();
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(OffloadedBytes), OffloadedBytes, typeof(List<byte>));
        }
    }
}
