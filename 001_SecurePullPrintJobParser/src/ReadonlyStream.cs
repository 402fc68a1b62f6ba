/*
 * Base for forward-only, read-only streams. It reports readable but not seekable or writable,
 * makes Flush a no-op, and throws NotSupportedException for Length, Position, Seek, SetLength and
 * Write, leaving Read for subclasses such as PreviewStream to supply.
 */
using System;
using System.IO;

namespace SecurePullPrint.JobParser
{
    public abstract class ReadonlyStream : Stream
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
