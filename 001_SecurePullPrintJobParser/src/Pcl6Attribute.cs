/*
 * Models PCL6 attributes and embedded data blocks, serializes them back to bytes, and provides the
 * shared byte-reading base for PCL6 commands. Pcl6Command records every byte it consumes in
 * _rawData, so an unchanged command can be re-emitted verbatim and a failed parse can pass those
 * bytes on in a PclParserException. The WriteTo methods are called when Pcl6Operation.GetBytes
 * rebuilds a modified operation. The typed subclasses build the attributes the job rewriter
 * inserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SecurePullPrint.JobParser
{
    public class Pcl6Attribute
    {
        /// <summary>
        /// useUByteForArrayLength records that the parsed array used a one-byte element count, so
        /// WriteTo can write that same form back.
        /// </summary>
        public Pcl6Attribute(Pcl6AttrId id, Pcl6Tag dataType, byte[] data, bool useUByteForArrayLength = false)
        {
            this.Id = id;
            this.DataType = dataType;
            this.Data = data;
            this.UseUByteForArrayLength = useUByteForArrayLength;
        }

        public Pcl6AttrId Id { get; }

        public Pcl6Tag DataType { get; }

        public byte[] Data { get; }

        bool UseUByteForArrayLength { get; }

        /// <summary>
        /// Writes in stream order: the data type tag, then a count tag and element count for array
        /// types, then the value bytes, then an attr_ubyte or attr_uint16 tag followed by the id.
        /// </summary>
        internal void WriteTo(List<byte> bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }
            if (this.Data == null)
            {
                throw new InvalidOperationException("Data is null");
            }

            bytes.Add((byte)this.DataType);

            // Only array tags from ubyte_array to real32_array carry a count; every other type has
            // a fixed size implied by its tag.
            if (((byte)this.DataType >= (byte)Pcl6Tag.ubyte_array) && ((byte)this.DataType <= (byte)Pcl6Tag.real32_array))
            {
                // <ext_data_len>
                var elementSize = Pcl6Operation.DataTypeLengthMap[this.DataType];
                var itemCount = this.Data.Length / elementSize;

                if (itemCount > 0xFFFF)
                {
                    // NOTE: PCL6 spec says Array length of is UINT16. But we saw that some driver (HP Favorite Color Laser 150a) generates a
                    // very large stage color array and the array length field is only 24 bit length. In that case, we cannot handle this case gracefully.
                    throw new NotSupportedException("Only support item count up to 35535 in pcl6 xxx_array type");
                }

                // Data that is not a whole number of elements is rejected: a uint16_array with 5
                // bytes gives itemCount 2, and 2 * 2 = 4 is not 5.
                if ((itemCount * elementSize) != this.Data.Length)
                {
                    throw new InvalidDataException("Incorrect data length.");
                }

                // The one-byte count is kept only when the source used it and the count fits in a
                // byte; otherwise a uint16 count is written. BitConverter uses host byte order,
                // which matches the little-endian reads in Pcl6Command.ToInteger on little-endian
                // hosts.
                if (itemCount <= 0xFF && this.UseUByteForArrayLength)
                {
                    bytes.Add((byte)Pcl6Tag.ubyte);
                    bytes.Add((byte)itemCount);
                }
                else
                {
                    bytes.Add((byte)Pcl6Tag.uint16);
                    bytes.AddRange(BitConverter.GetBytes((UInt16)itemCount));
                }
            }

            bytes.AddRange(Data);

            // Ids up to 0xFF take the one-byte attr_ubyte form, and larger ids the two-byte
            // attr_uint16 form.
            if ((short)this.Id <= 0xFF)
            {
                bytes.Add((byte)Pcl6Tag.attr_ubyte);
                bytes.Add((byte)(short)this.Id);
            }
            else
            {
                bytes.Add((byte)Pcl6Tag.attr_uint16);
                bytes.AddRange(BitConverter.GetBytes((short)this.Id));
            }
        }

        /// <summary>
        /// Formatters used only by ToString; each enum-valued attribute is shown from its first
        /// data byte, while RGBColor prints every byte.
        /// </summary>
        static readonly Dictionary<Pcl6AttrId, Func<byte[], string>> KnownAttributeTypes
            = new Dictionary<Pcl6AttrId, Func<byte[], string>>
            {
                { Pcl6AttrId.RGBColor, bytes => "(" + string.Join(" ", bytes.Select(x => x.ToString())) + ")" },
                { Pcl6AttrId.DuplexPageMode, bytes => $"{(DuplexPageMode)bytes[0]}" },
                { Pcl6AttrId.Orientation, bytes => $"{(Orientation)bytes[0]}" },
                { Pcl6AttrId.DuplexPageSide, bytes => $"{(DuplexPageSide)bytes[0]}" },
                { Pcl6AttrId.CompressMode, bytes => $"{(CompressMode)bytes[0]}" },
                { Pcl6AttrId.ColorSpace, bytes => $"{(ColorSpace)bytes[0]}" },
                { Pcl6AttrId.ColorDepth, bytes => $"{(ColorDepth)bytes[0]}" },
                { Pcl6AttrId.MediaSource, bytes => $"{(MediaSource)bytes[0]}" },
                { Pcl6AttrId.TxMode, bytes => $"{(TxMode)bytes[0]}" },
                { Pcl6AttrId.Measure, bytes => $"{(Measure)bytes[0]}" },
                { Pcl6AttrId.SourceType, bytes => $"{(DataSource)bytes[0]}" },
                { Pcl6AttrId.DataOrg, bytes => $"{(DataOrg)bytes[0]}" },
            };

        /// <summary>
        /// Reads 1 to 4 bytes as little-endian: {0x34, 0x12} reverses to {0x12, 0x34} and yields
        /// 0x12 * 256 + 0x34 = 4660. Empty data, or data longer than 4 bytes, returns null.
        /// </summary>
        public int? GetDataAsNumber()
        {
            if ((this.Data.Length == 0) || (this.Data.Length > 4))
            {
                return null;
            }

            return this.Data.Reverse().Aggregate(0, (s, x) => s * 256 + x);
        }

        /// <summary>
        /// The struct constraint does not limit T to enums, so the check is made at run time; data
        /// that is not a number maps to the enum value 0.
        /// </summary>
        public T GetDataAsEnum<T>()
            where T : struct
        {
            if (!typeof(T).IsEnum)
            {
                throw new InvalidOperationException("T is not an enum.");
            }

            return (T)Enum.ToObject(typeof(T), GetDataAsNumber() ?? 0);
        }

        /// <summary>
        /// uint16_array data is decoded as UTF-16 little-endian (Encoding.Unicode); every other
        /// type is decoded as UTF-8.
        /// </summary>
        public string GetDataAsString()
        {
            if (this.DataType != Pcl6Tag.uint16_array)
            {
                return Encoding.UTF8.GetString(this.Data);
            }
            else
            {
                return Encoding.Unicode.GetString(this.Data);
            }
        }

        public override string ToString()
        {
            return $"{this.Id} {this.DataType} {this.DumpValue()}";
        }

        /// <summary>
        /// Uses a known formatter when there is data, then a layout chosen by type when the length
        /// matches it, and otherwise falls back to uppercase hex with a 0x prefix, so bytes 12 and
        /// AB give 0x12AB.
        /// </summary>
        private string DumpValue()
        {
            if (KnownAttributeTypes.TryGetValue(this.Id, out var converter) && this.Data.Length > 0)
            {
                return converter(this.Data);
            }

            switch (this.DataType)
            {
                case Pcl6Tag.ubyte_xy:
                    if (this.Data.Length == 2)
                    {
                        return $"({this.Data[0]} {this.Data[1]})";
                    }
                    break;
                case Pcl6Tag.uint16_xy:
                case Pcl6Tag.sint16_xy:
                    if (this.Data.Length == 4)
                    {
                        return $"({BitConverter.ToInt16(this.Data, 0)} {BitConverter.ToInt16(this.Data, 2)})";
                    }
                    break;
                case Pcl6Tag.real32_xy:
                    if (this.Data.Length == 8)
                    {
                        return $"({BitConverter.ToSingle(this.Data, 0)} {BitConverter.ToSingle(this.Data, 4)})";
                    }
                    break;
                case Pcl6Tag.uint16_box:
                case Pcl6Tag.sint16_box:
                    if (this.Data.Length == 8)
                    {
                        return $"({BitConverter.ToInt16(this.Data, 0)} {BitConverter.ToInt16(this.Data, 2)} {BitConverter.ToInt16(this.Data, 4)} {BitConverter.ToInt16(this.Data, 6)})";
                    }
                    break;
                // ubyte_array values are shown as quoted text, except PaletteIndex and
                // XSpacingData, which fall through to hex.
                case Pcl6Tag.ubyte_array:
                    if (this.Id != Pcl6AttrId.PaletteIndex && this.Id != Pcl6AttrId.XSpacingData)
                    {
                        return "'" + Encoding.UTF8.GetString(this.Data) + "'";
                    }
                    break;
            }

            return "0x" + BitConverter.ToString(this.Data).Replace("-", "");
        }
    }

    /// <summary>
    /// Single-byte DuplexPageMode attribute; Mode keeps the enum value for logging.
    /// </summary>
    public class Pcl6AttributeDuplexPageMode : Pcl6Attribute
    {
        public Pcl6AttributeDuplexPageMode(DuplexPageMode mode)
            : base(Pcl6AttrId.DuplexPageMode, Pcl6Tag.ubyte, new byte[1] { (byte)mode })
        {
            this.Mode = mode;
        }

        public DuplexPageMode Mode { get; }
    }

    /// <summary>
    /// PageCopies stored as a two-byte uint16 in host byte order.
    /// </summary>
    public class Pcl6AttributePageCopies : Pcl6Attribute
    {
        public Pcl6AttributePageCopies(int copies)
            : base(Pcl6AttrId.PageCopies, Pcl6Tag.uint16, BitConverter.GetBytes((UInt16)copies))
        {
            this.Copies = copies;
        }

        public int Copies { get; }
    }

    public class Pcl6AttributeMediaSize : Pcl6Attribute
    {
        public Pcl6AttributeMediaSize(string size)
            : base(Pcl6AttrId.MediaSize, Pcl6Tag.ubyte_array, Encoding.UTF8.GetBytes(size))
        {
        }

        /// <summary>
        /// Returns placeholder text instead of throwing for a wrong id or an unsupported data type;
        /// array forms are read as strings and scalar forms as a MediaSize enum value.
        /// </summary>
        public static string GetMediaSize(Pcl6Attribute attr)
        {
            if (attr.Id != Pcl6AttrId.MediaSize)
            {
                return "<invalid media size>";
            }
            if ((attr.DataType == Pcl6Tag.ubyte_array) || (attr.DataType == Pcl6Tag.uint16_array))
            {
                return attr.GetDataAsString();
            }
            else if ((attr.DataType == Pcl6Tag.ubyte) || (attr.DataType == Pcl6Tag.uint16))
            {
                return attr.GetDataAsEnum<MediaSize>().ToString();
            }
            else
            {
                return "<unknown media size>";
            }
        }
    }

    public class Pcl6EmbeddedData
    {
        public Pcl6Tag DataType { get; }

        public byte[] Data { get; }

        public Pcl6EmbeddedData(Pcl6Tag dataType, byte[] data)
        {
            this.DataType = dataType;
            this.Data = data;
        }

        /// <summary>
        /// Writes the length header, then the data; BitConverter.GetBytes on an int always yields
        /// four bytes, in host byte order.
        /// </summary>
        internal void WriteTo(List<byte> bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }
            if (this.Data == null)
            {
                throw new InvalidOperationException("Data is null");
            }

            // The one-byte length form is used only for dataLengthByte with fewer than 256 bytes;
            // otherwise a 4-byte length follows the dataLength tag.
            if (this.DataType == Pcl6Tag.dataLengthByte && this.Data.Length < 256)
            {
                bytes.Add((byte)this.DataType);
                bytes.Add((byte)this.Data.Length);
            }
            else
            {
                bytes.Add((byte)Pcl6Tag.dataLength);
                bytes.AddRange(BitConverter.GetBytes(this.Data.Length));
            }
            bytes.AddRange(this.Data);
        }

        public override string ToString()
        {
            return $"Embedded {this.DataType} [ {this.Data.Length} bytes ]";
        }
    }

    /// <summary>
    /// Base for parsed PCL6 commands; every byte read through ReadByte or ReadBytes is appended to
    /// _rawData, which GetBytes returns unless a subclass overrides it.
    /// </summary>
    public abstract class Pcl6Command : IPrintCommand
    {
        protected readonly List<byte> _rawData = new List<byte>();

        protected Pcl6Command()
        {
        }

        protected abstract void ParseInternal(Stream stream);

        internal abstract String Dump();

        /// <summary>
        /// Any failure other than a PclParserException is wrapped in one that carries the bytes
        /// consumed so far and the stream being parsed, so the caller can emit those bytes and
        /// continue from that stream.
        /// </summary>
        public void Parse(Stream stream)
        {
            try
            {
                ParseInternal(stream);
            }
            catch (Exception ex)
            {
                if (ex is PclParserException)
                {
                    throw;
                }
                throw new PclParserException(ex.Message, ex) { OffloadedBytes = this._rawData, LeftoverStream = stream };
            }
        }

        public virtual List<byte> GetBytes()
        {
            return this._rawData;
        }

        /// <summary>
        /// End of stream throws EndOfStreamException, which Parse turns into a PclParserException.
        /// </summary>
        protected byte ReadByte(Stream stream)
        {
            var by = stream.ReadByte();
            if (by == -1)
            {
                throw new EndOfStreamException();
            }

            this._rawData.Add((byte)by);
            return (byte)by;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a 0 return before length is
        /// reached means end of stream. A length of 0 reads nothing and returns an empty array.
        /// </summary>
        protected byte[] ReadBytes(Stream stream, int length)
        {
            var bytes = new byte[length];
            var bytesRead = 0;
            while (bytesRead < length)
            {
                var n = stream.Read(bytes, bytesRead, length - bytesRead);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }

                for (var i = 0; i < n; i++)
                {
                    _rawData.Add(bytes[bytesRead + i]);
                }
                bytesRead += n;
            }
            return bytes;
        }

        /// <summary>
        /// Little-endian by default: {0x01, 0x02} reverses to {0x02, 0x01} and gives 0x0201 = 513.
        /// LINQ Reverse builds a new sequence, so the caller's array is not altered.
        /// </summary>
        protected static int ToInteger(byte[] bytes, bool bigEndiant = false)
        {
            if (!bigEndiant)
            {
                bytes = bytes.Reverse().ToArray();
            }

            return bytes.Aggregate(0, (a, b) => a * 256 + b);
        }
    }
}
