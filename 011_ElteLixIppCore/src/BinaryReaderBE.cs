/*
 * Reads and writes IPP's big-endian integers. The abstract reader builds two- and four-byte reads
 * on top of a single-byte primitive. Two subclasses supply that primitive, one from a slice of a
 * byte array and one from a Stream. The static helpers decode integers at an offset in an array
 * and encode int and short values by reversing BitConverter's byte order. IppAttribute uses them
 * to build and parse its wire records.
 */
using System;
using System.IO;

namespace ElteLix.IppCore
{
    abstract class BinaryReaderBE
    {
        /// <summary>
        /// Gets a value indicating weather the end of stream is reached.
        /// </summary>
        public abstract bool EOF { get; }

        public abstract byte ReadByte();
        public abstract byte[] ReadBytes(int count);
        public abstract byte[] ReadToEnd();

        /// <summary>
        /// Returns 0 to 65535 with no sign, unlike the instance ReadInt16, because the result stays
        /// an int and is never cast to short.
        /// </summary>
        public static int ReadInt16(byte[] bytes, int index)
        {
            return (bytes[index] << 8) | bytes[index + 1];
        }

        public static int ReadInt32(byte[] bytes, int index)
        {
            return (bytes[index] << 24)
                | (bytes[index + 1] << 16)
                | (bytes[index + 2] << 8)
                | bytes[index + 3];
        }

        /// <summary>
        /// BitConverter yields the host's byte order, and reversing it puts the high byte first on
        /// a little-endian host, so 258 becomes 00 00 01 02.
        /// </summary>
        public static byte[] GetBytes(int i)
        {
            var b = BitConverter.GetBytes(i);

            Array.Reverse(b);

            return b;
        }

        public static byte[] GetBytes(short s)
        {
            var b = BitConverter.GetBytes(s);

            Array.Reverse(b);

            return b;
        }

        /// <summary>
        /// The sum lies in 0..65535 and the cast to short wraps the upper half, so bytes FF FE give
        /// -2.
        /// </summary>
        public short ReadInt16()
        {
            var b1 = ReadByte();
            var b2 = ReadByte();

            return (short)(b1 * 256 + b2);
        }

        /// <summary>
        /// Each half is recast to ushort so a negative short does not sign-extend into the upper 16
        /// bits; halves 0001 and FFFE give 0x0001FFFE.
        /// </summary>
        public int ReadInt32()
        {
            var l = (ushort)ReadInt16();
            var r = (ushort)ReadInt16();

            return (l << 16) | r;
        }

        /// <summary>
        /// Reads the remaining content to the given stream.
        /// </summary>
        /// <param name="stream"></param>
        public abstract void CopyTo(Stream stream);

    }

    class BinaryBytesReaderBE : BinaryReaderBE
    {
        /// <summary>
        /// The array is shared, not copied; index is the next position to read and end is one past
        /// the last readable byte.
        /// </summary>
        readonly byte[] bytes;
        int index;
        int end;

        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryBytesReaderBE"/> class.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        public BinaryBytesReaderBE(byte[] bytes, int start, int length)
        {
            this.bytes = bytes;
            this.index = start;
            this.end = start + length;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryBytesReaderBE"/> class.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        public BinaryBytesReaderBE(byte[] bytes)
            : this(bytes, 0, bytes.Length)
        {
        }

        public override bool EOF
        {
            get { return index >= end; }
        }

        public override byte ReadByte()
        {
            if (index < end)
                return bytes[index++];

            throw new IndexOutOfRangeException();
        }

        /// <summary>
        /// When fewer than count bytes remain before end it throws without advancing, so the
        /// position is unchanged after a failed read.
        /// </summary>
        public override byte[] ReadBytes(int count)
        {
            if (index + count <= end)
            {
                byte[] ret = new byte[count];
                Array.Copy(bytes, index, ret, 0, count);
                index += count;
                return ret;
            }

            throw new IndexOutOfRangeException();
        }

        public override byte[] ReadToEnd()
        {
            return ReadBytes(end - index);
        }

        public override void CopyTo(Stream stream)
        {
            var copyCount = Math.Max(0, end - index);
            stream.Write(bytes, index, copyCount);
            index += copyCount;
        }
    }
    class BinaryStreamReaderBE : BinaryReaderBE
    {
        readonly Stream stream;

        public BinaryStreamReaderBE(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Always throws, so loops that test EOF, such as IppAttribute.Parse, work only with the
        /// array-backed reader.
        /// </summary>
        public override bool EOF
        {
            get { throw new NotSupportedException(); }
        }

        public override byte ReadByte()
        {
            var b = stream.ReadByte();

            if (b < 0)
                throw new IOException("Cannot read ended stream");

            return (byte)b;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive; a
        /// return of 0 means the stream ended early and throws.
        /// </summary>
        public override byte[] ReadBytes(int count)
        {
            var b = new byte[count];
            int readCount = 0;
            while (readCount < count)
            {
                var i = stream.Read(b, readCount, count - readCount);
                if (i == 0)
                    throw new IOException("Cannot read ended stream");
                readCount += i;
            }

            return b;
        }

        /// <summary>
        /// Buffers the rest of the stream in memory and returns it as one array.
        /// </summary>
        public override byte[] ReadToEnd()
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public override void CopyTo(Stream stream)
        {
            this.stream.CopyTo(stream);
        }
    }
}
