/*
 * Wraps a readable stream with a byte queue in front of it, so bytes can be inspected or put back
 * without seeking. Read drains the queue before the inner stream, Peek moves bytes from the inner
 * stream into the queue without consuming them, and Pushback puts a byte at the head of the queue.
 * ReadBytes builds on Read to take an exact count.
 */
using System;
using System.IO;
using System.Linq;

namespace SecurePullPrint.JobParser
{
    public class PreviewStream : ReadonlyStream
    {
        private readonly Stream stream;
        private readonly bool leaveOpen;
        private readonly DoubleEndedQueue peekQueue = new DoubleEndedQueue();

        public PreviewStream(Stream stream, bool leaveOpen = false)
        {
            if (stream == null || !stream.CanRead)
                throw new ArgumentException("the stream must be readable");

            this.stream = stream;
            this.leaveOpen = leaveOpen;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var a = Math.Min(this.peekQueue.Count, count);
            for (var i = 0; i < a; i++)
                buffer[offset + i] = this.peekQueue.Dequeue();
            // The result may be fewer than count, because the inner Read may return fewer.
            return a + this.stream.Read(buffer, offset + a, count - a);
        }

        public byte[] Peek(int count)
        {
            var attempt = new byte[count];
            var actual = this.Peek(attempt);
            return attempt.Take(actual).ToArray();
        }

        /// <summary>
        /// Reads enough to fill the buffer together with what is already queued, then copies as
        /// much of the queue as fits out. The bytes stay queued and are returned by the next Read.
        /// </summary>
        public int Peek(byte[] buffer)
        {
            // With 3 bytes queued and an 8-byte buffer, up to 5 more are read. With 10 already
            // queued, none are read and only the first 8 are copied out.
            var n = this.stream.Read(buffer, 0, Math.Max(0, buffer.Length - this.peekQueue.Count));
            for (var i = 0; i < n; i++)
                this.peekQueue.Enqueue(buffer[i]);
            if (this.peekQueue.Count <= buffer.Length)
                return this.peekQueue.CopyTo(buffer);
            var queued = new byte[this.peekQueue.Count];
            this.peekQueue.CopyTo(queued);
            Array.Copy(queued, buffer, buffer.Length);
            return buffer.Length;
        }

        public void Pushback(byte b)
        {
            // The byte comes back on the next Read, ahead of queued bytes, and several pushbacks
            // return in reverse order.
            this.peekQueue.Push(b);
        }

        public byte[] ReadBytes(int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));
            using (var data = new MemoryStream())
            {
                // Reads in chunks of at most 81920 bytes. A length of 0 returns an empty array,
                // and running out of input throws EndOfStreamException.
                var chunk = new byte[Math.Min(length, 81920)];
                for (var remaining = length; remaining > 0; )
                {
                    var read = this.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (read == 0)
                        throw new EndOfStreamException();
                    data.Write(chunk, 0, read);
                    remaining -= read;
                }
                return data.ToArray();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.leaveOpen)
                this.stream.Dispose();
            base.Dispose(disposing);
        }
    }
}
