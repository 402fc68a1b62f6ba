/*
 * Presents two streams as one read-only, forward-only stream: reads are served from the first
 * until it returns zero bytes, then from the second. Apart from the two streams, the only state is
 * a running count of bytes handed out, which Position reports.
 */
using System;
using System.IO;

namespace ElteLix.SecurePullPrint.JobManager
{
    /// <summary>
    /// A read-only, forward-only stream reading the first stream to its end, then the second.
    /// Disposing it disposes both.
    /// </summary>
    public class ConcatStream : Stream
    {
        private readonly Stream first;
        private readonly Stream second;
        /// <summary>
        /// Sum of all byte counts returned by Read; it is not a position within either underlying
        /// stream, and it cannot be set.
        /// </summary>
        private long position;

        public ConcatStream(Stream first, Stream second)
        {
            this.first = first ?? throw new ArgumentNullException(nameof(first));
            this.second = second ?? throw new ArgumentNullException(nameof(second));
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = first.Read(buffer, offset, count);
            // A zero result from the first stream is taken as its end. Each later call asks it
            // again before reading the second, so no flag is needed. Example: first holds 5 bytes,
            // count 8: the first call may return 5, and the next returns up to 8 from the second.
            if (read == 0)
            {
                read = second.Read(buffer, offset, count);
            }
            position += read;
            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // Both streams are disposed here, so whoever builds this stream hands over ownership
            // of them.
            if (disposing)
            {
                first.Dispose();
                second.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
