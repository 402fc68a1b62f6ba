/*
 * Parses one PCL6 (PCL XL) operation from a byte stream: an optional embedded data block, any
 * number of attributes, and the operator byte that ends it. UpdateAttributes replaces the
 * attributes and marks the operation Modified. GetBytes then rebuilds the bytes in the parsed
 * order instead of returning the consumed raw bytes. DataTypeLengthMap supplies the byte size of
 * each data type tag and is shared with Pcl6Attribute.WriteTo.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace SecurePullPrint.JobParser
{
    /// <summary>
    /// Parser for PCL6 Operations
    /// </summary>
    public class Pcl6Operation : Pcl6Command
    {
        public Pcl6EmbeddedData EmbeddedData
        {
            get;
            private set;
        }

        public IEnumerable<Pcl6Attribute> Attributes
        {
            get { return _attributes; }
        }

        public Pcl6Tag Operator
        {
            get;
            private set;
        }

        public bool Modified
        {
            get;
            private set;
        }

        /// <summary>
        /// Replaced as a whole by UpdateAttributes rather than edited in place.
        /// </summary>
        private List<Pcl6Attribute> _attributes = new List<Pcl6Attribute>();

        /// <summary>
        /// Map of Pcl6Tag ID:DataType size constraint in bytes
        /// </summary>
        internal static Dictionary<Pcl6Tag, int> DataTypeLengthMap = new Dictionary<Pcl6Tag, int>
        {
            {Pcl6Tag.ubyte, 1},         //C0
            {Pcl6Tag.uint16, 2},        //C1
            {Pcl6Tag.uint32, 4},        //C2
            {Pcl6Tag.sint16, 2},        //C3
            {Pcl6Tag.sint32, 4},        //C4
            {Pcl6Tag.real32, 4},        //C5
            {Pcl6Tag.ubyte_array, 1},    //C8 element size
            {Pcl6Tag.uint16_array, 2},   //C9 element size
            {Pcl6Tag.uint32_array, 4},   //CA element size
            {Pcl6Tag.sint16_array, 2},   //CB element size
            {Pcl6Tag.sint32_array, 4},   //CC element size
            {Pcl6Tag.real32_array, 4},   //CD element size
            {Pcl6Tag.ubyte_xy, 2},       //D0
            {Pcl6Tag.uint16_xy, 4},      //D1
            {Pcl6Tag.uint32_xy, 8},      //D2
            {Pcl6Tag.sint16_xy, 4},      //D3
            {Pcl6Tag.sint32_xy, 8},      //D4
            {Pcl6Tag.real32_xy, 8},      //D5
            {Pcl6Tag.ubyte_box, 4},      //E0
            {Pcl6Tag.uint16_box, 8},     //E1
            {Pcl6Tag.uint32_box, 16},    //E2
            {Pcl6Tag.sint16_box, 8},     //E3
            {Pcl6Tag.sint32_box, 16},    //E4
            {Pcl6Tag.real32_box, 16},    //E5
            {Pcl6Tag.attr_ubyte, 1},     //F8
            {Pcl6Tag.attr_uint16, 2},    //F9
            {Pcl6Tag.dataLength, 4},    //FA
            {Pcl6Tag.dataLengthByte, 1} //FB
        };

        /// <summary>
        /// Reads tag bytes until an operator byte from 0x41 to 0xBF ends the operation. Any byte
        /// that is neither a data type, an embedded-data tag nor an operator leaves the loop and
        /// throws InvalidDataException. Every byte read is also recorded in _rawData through the
        /// base helpers.
        /// </summary>
        protected override void ParseInternal(Stream stream)
        {
            byte b;
            for (; ; )
            {
                b = ReadByte(stream);
                Pcl6Tag tag = (Pcl6Tag)b;
                // Array tags are tested before the wider simple-type range that contains them.
                if (tag >= Pcl6Tag.ubyte_array && tag <= Pcl6Tag.real32_array)
                {
                    //Array attribute: type of the length, element count, elements, then the Attribute ID
                    Pcl6Tag type = (Pcl6Tag)ReadByte(stream);
                    // The count's own type sets how many bytes the count takes, and the count is
                    // read little-endian. Multiplying as long before EnsureAvailable keeps a large
                    // count times the element size from overflowing int.
                    var valueArraySize = ToInteger(ReadBytes(stream, GetDataTypeLength(type)), false);
                    var elementSize = GetDataTypeLength(tag);
                    EnsureAvailable(stream, (long)valueArraySize * elementSize);
                    var valueArrayBytes = ReadBytes(stream, valueArraySize * elementSize);
                    Pcl6AttrId id = ReadAttributeId(stream);
                    // Recording a ubyte count lets WriteTo write the same count form back.
                    _attributes.Add(new Pcl6Attribute(id, tag, valueArrayBytes, type == Pcl6Tag.ubyte));
                }
                else if (tag >= Pcl6Tag.ubyte && tag <= Pcl6Tag.real32_box)
                {
                    //Simple standard attribute, value size is referenced from tag, followed by the Attribute ID
                    byte[] valueBytes = ReadBytes(stream, GetDataTypeLength(tag));
                    Pcl6AttrId id = ReadAttributeId(stream);
                    _attributes.Add(new Pcl6Attribute(id, tag, valueBytes, false));
                }
                else if (b >= 0x41 && b < 0xC0)
                {
                    //Operator
                    Operator = tag;
                    return;
                }
                else if (tag == Pcl6Tag.dataLength || tag == Pcl6Tag.dataLengthByte)
                {
                    //DataLengthByte  indicates that the data binding is done after the Operator byte
                    if (_attributes.Count > 0 || this.EmbeddedData != null)
                    {
                        throw new InvalidDataException("Embedded data can only occur right after Operator Tag.");
                    }
                    // dataLengthByte gives a one-byte length and dataLength a four-byte one, both
                    // read little-endian.
                    var length = ToInteger(ReadBytes(stream, GetDataTypeLength(tag)), false);
                    EnsureAvailable(stream, length);
                    var bytes = ReadBytes(stream, length);
                    EmbeddedData = new Pcl6EmbeddedData(tag, bytes);
                }
                else
                {
                    break;
                }
            }

            throw new InvalidDataException(string.Format("Unexpected byte 0x{0:x2} in parsing Pcl6Operation.", b));
        }

        /// <summary>
        /// Find attribute by Attribute ID. Will return null if not found.
        /// Please be aware of getting ubyteArray if any.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Pcl6Attribute FindAttribute(Pcl6AttrId id)
        {
            return this._attributes.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// This will overwrite all attributes with the input
        /// </summary>
        /// <param name="attributes"></param>
        public void UpdateAttributes(IEnumerable<Pcl6Attribute> attributes)
        {
            // Null entries are dropped. Modified is set unconditionally, which is why
            // RemovePcl6Attribute and SetPcl6Attribute skip this call when nothing changes.
            this._attributes = new List<Pcl6Attribute>(attributes.Where(x => x != null));
            this.Modified = true;
        }

        /// <summary>
        /// A modified operation is rebuilt as embedded data, then attributes, then the operator
        /// byte, which is the order ParseInternal accepts. An unmodified one returns the recorded
        /// raw bytes as the same list instance.
        /// </summary>
        public override List<byte> GetBytes()
        {
            if (Modified)
            {
                List<byte> bytes = new List<byte>();
                if (EmbeddedData != null)
                {
                    EmbeddedData.WriteTo(bytes);
                }
                foreach (Pcl6Attribute attr in this.Attributes)
                {
                    attr.WriteTo(bytes);
                }
                bytes.Add((byte)Operator);
                return bytes;
            }
            else
            {
                return this._rawData;
            }
        }

        /// <summary>
        /// Reads the id's type tag, then a value of that type's size, little-endian; attr_ubyte
        /// gives a one-byte id and attr_uint16 a two-byte id.
        /// </summary>
        private Pcl6AttrId ReadAttributeId(Stream stream)
        {
            var type = (Pcl6Tag)ReadByte(stream);
            return (Pcl6AttrId)(short)ToInteger(ReadBytes(stream, GetDataTypeLength(type)), false);
        }

        /// <summary>
        /// An unknown tag throws InvalidDataException, which Parse wraps in a PclParserException.
        /// </summary>
        private static int GetDataTypeLength(Pcl6Tag type)
        {
            int size;
            if (!DataTypeLengthMap.TryGetValue(type, out size))
            {
                throw new InvalidDataException(string.Format("Unexpected data type 0x{0:x2} in parsing Pcl6Operation.", (byte)type));
            }
            return size;
        }

        /// <summary>
        /// Rejects negative lengths, lengths above int.MaxValue and, on seekable streams, lengths
        /// beyond the bytes left. On a non-seekable stream, a short stream shows up later as an
        /// EndOfStreamException from ReadBytes.
        /// </summary>
        private static void EnsureAvailable(Stream stream, long count)
        {
            if (count < 0 || count > int.MaxValue || (stream.CanSeek && count > stream.Length - stream.Position))
            {
                throw new InvalidDataException(string.Format("Invalid data length {0} in parsing Pcl6Operation.", count));
            }
        }

        public override string ToString()
        {
            return $"{Operator}";
        }

        /// <summary>
        /// Debug text: the embedded data, one line per attribute, then a ==== line naming the
        /// operator.
        /// </summary>
        internal override string Dump()
        {
            StringBuilder sb = new StringBuilder();
            if (this.EmbeddedData != null)
            {
                sb.AppendLine(EmbeddedData.ToString());
            }
            foreach (var attr in this.Attributes)
            {
                sb.AppendLine(attr.ToString());
            }

            sb.AppendLine($"==== {Operator}");
            return sb.ToString();
        }
    }
}
