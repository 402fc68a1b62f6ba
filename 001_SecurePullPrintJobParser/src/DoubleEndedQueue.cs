/*
 * A growable circular byte buffer: Enqueue appends at the tail, Push inserts at the head, and
 * Dequeue removes from the head, so a pushed byte comes out before everything already queued.
 * offset marks the head and count the stored bytes, and both writers call EnsureCapacity first,
 * which doubles the array when it is full.
 */
using System;

namespace SecurePullPrint.JobParser
{
    class DoubleEndedQueue
    {
        private byte[] buffer = new byte[16];
        private int offset = 0;
        private int count = 0;

        public int Count { get { return this.count; } }

        public byte Dequeue()
        {
            if (this.Count == 0)
                throw new InvalidOperationException("queue is empty");
            var ret = this.buffer[this.offset];
            this.count--;
            this.offset++;
            if (this.offset >= this.buffer.Length)
                this.offset -= this.buffer.Length;
            return ret;
        }

        public void Enqueue(byte b)
        {
            this.EnsureCapacity();
            this.buffer[(this.offset + this.count) % this.buffer.Length] = b;
            this.count++;
        }

        public void Push(byte b)
        {
            this.EnsureCapacity();
            // Stepping back from slot 0 wraps to the last slot, so with 16 slots the head moves to
            // 15.
            this.offset--;
            if (this.offset < 0)
                this.offset += this.buffer.Length;
            this.buffer[this.offset] = b;
            this.count++;
        }

        public int CopyTo(byte[] bytes, int targetOffset = 0)
        {
            for (var i = 0; i < this.Count; i++)
                bytes[targetOffset + i] = this.buffer[(this.offset + i) % this.buffer.Length];
            return this.Count;
        }

        public void Clear()
        {
            this.offset = this.count = 0;
        }

        private void EnsureCapacity()
        {
            if (this.Count < this.buffer.Length)
                return;
            // CopyTo writes in head-to-tail order, which puts the head at index 0 of the new
            // array.
            var newBuf = new byte[this.Count * 2];
            this.CopyTo(newBuf, 0);
            this.offset = 0;
            this.buffer = newBuf;
        }
    }
}
