using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ElteLix.IppCore
{
    /// <summary>
    /// An IPP request or response: version, operation id or status code (one 16-bit field),
    /// request id, the attribute groups, and the document data that may follow them.
    /// </summary>
    public class IppMessage
    {
        short code;

        /// <summary>
        /// A new request with the next running request id, IPP 2.0, and the attributes-charset
        /// and attributes-natural-language attributes that must open every operation group.
        /// </summary>
        public IppMessage(IppOperation operation)
        {
            Version = new Version(2, 0);
            OperationId = operation;
            RequestId = IppUtilities.GetNextRunningNumber();
            DefaultOperationAttributes();
        }

        /// <summary>
        /// A reply to the request with the given id and version.
        /// </summary>
        public IppMessage(IppStatusCode statusCode, int requestId, Version version)
        {
            Version = version;
            StatusCode = statusCode;
            RequestId = requestId;
            DefaultOperationAttributes();
        }

        /// <summary>
        /// Reads a message from the stream. The bytes after end-of-attributes are the document
        /// data: they are copied into jobDataStorage, or left unread when it is null.
        /// </summary>
        public IppMessage(Stream stream, IJobDataStorage jobDataStorage = null)
            : this(new BinaryStreamReaderBE(stream), jobDataStorage)
        {
        }

        /// <summary>
        /// Reads a message from a window of the array. Any document data after it is not kept.
        /// </summary>
        public IppMessage(byte[] bytes, int offset, int length)
            : this(new BinaryBytesReaderBE(bytes, offset, length), null)
        {
        }

        IppMessage(BinaryReaderBE reader, IJobDataStorage jobDataStorage)
        {
            Version = new Version(reader.ReadByte(), reader.ReadByte());
            code = reader.ReadInt16();
            RequestId = reader.ReadInt32();

            List<IppAttribute> group = null;
            IppAttribute tail = null;
            while (true)
            {
                var tag = (IppAttributeTag)reader.ReadByte();
                if (tag == IppAttributeTag.EndOfAttributes)
                    break;

                // Tags below 0x10 are group delimiters. Groups this class does not keep (event
                // notification and later ones) are read into a list that is dropped.
                if ((byte)tag < (byte)IppAttributeTag.Unsupported)
                {
                    group = GetGroup(tag) ?? new List<IppAttribute>();
                    tail = null;
                    continue;
                }

                if (group == null)
                    throw new InvalidDataException("IPP attribute found before any attribute group tag.");

                var name = reader.ReadBytes((ushort)reader.ReadInt16());
                var value = reader.ReadBytes((ushort)reader.ReadInt16());
                var attr = new IppAttribute(tag, name, value);

                // An empty name marks an additional value (or a collection member) of the
                // attribute before it, so it is linked to that attribute's chain.
                if (name.Length == 0 && tail != null)
                    tail.SetNextValue(attr);
                else
                    group.Add(attr);
                tail = attr;
            }

            JobDataStorage = jobDataStorage;
            if (jobDataStorage != null)
            {
                using (var dst = jobDataStorage.OpenWrite())
                    reader.CopyTo(dst);
            }
        }

        public Version Version { get; set; }

        public IppOperation OperationId
        {
            get { return (IppOperation)code; }
            set { code = (short)value; }
        }

        public IppStatusCode StatusCode
        {
            get { return (IppStatusCode)code; }
            set { code = (short)value; }
        }

        public int RequestId { get; set; }

        public List<IppAttribute> OperationAttributes { get; } = new List<IppAttribute>();
        public List<IppAttribute> JobAttributes { get; } = new List<IppAttribute>();
        public List<IppAttribute> PrinterAttributes { get; } = new List<IppAttribute>();
        public List<IppAttribute> UnsupportedAttributes { get; } = new List<IppAttribute>();

        public IJobDataStorage JobDataStorage { get; set; }

        public int JobDataLength
        {
            get { return JobDataStorage == null ? 0 : JobDataStorage.JobDataLength; }
        }

        public IppAttribute GetOperationAttr(string name)
        {
            return OperationAttributes.FirstOrDefault(x => x.Name == name);
        }

        public IppAttribute GetJobAttr(string name)
        {
            return JobAttributes.FirstOrDefault(x => x.Name == name);
        }

        public IppAttribute GetPrinterAttr(string name)
        {
            return PrinterAttributes.FirstOrDefault(x => x.Name == name);
        }

        public byte[] GetBytes()
        {
            return GetBytes(false);
        }

        /// <summary>
        /// Encodes the message. With saveJobsToTempStorage the document data held in
        /// JobDataStorage follows the attributes; otherwise only the header and attributes are
        /// written, and the caller sends any data itself.
        /// </summary>
        public byte[] GetBytes(bool saveJobsToTempStorage)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte((byte)Version.Major);
                ms.WriteByte((byte)Version.Minor);
                Write(ms, BinaryReaderBE.GetBytes(code));
                Write(ms, BinaryReaderBE.GetBytes(RequestId));

                WriteGroup(ms, IppAttributeTag.OperationAttributes, OperationAttributes, true);
                WriteGroup(ms, IppAttributeTag.JobAttributes, JobAttributes, false);
                WriteGroup(ms, IppAttributeTag.PrinterAttributes, PrinterAttributes, false);
                WriteGroup(ms, IppAttributeTag.UnsupportedAttributes, UnsupportedAttributes, false);
                ms.WriteByte((byte)IppAttributeTag.EndOfAttributes);

                if (saveJobsToTempStorage && JobDataStorage != null)
                {
                    using (var src = JobDataStorage.OpenRead())
                        src.CopyTo(ms);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Readable text of the header and every attribute, for logs.
        /// </summary>
        public string Dump()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("IppMessage version:{0} code:0x{1:X4} ({2}/{3}) request-id:{4}", Version, code, OperationId, StatusCode, RequestId).AppendLine();
            foreach (var group in new[] {
                Tuple.Create("operation-attributes", OperationAttributes),
                Tuple.Create("job-attributes", JobAttributes),
                Tuple.Create("printer-attributes", PrinterAttributes),
                Tuple.Create("unsupported-attributes", UnsupportedAttributes) })
            {
                if (group.Item2.Count == 0)
                    continue;
                sb.AppendLine(group.Item1);
                foreach (var attr in group.Item2)
                    sb.AppendLine(attr.Dump());
            }
            if (JobDataLength > 0)
                sb.AppendFormat("job data: {0} bytes", JobDataLength).AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Packs the attributes (no document data) into a base64 string, so they can be kept as
        /// text. <see cref="Unpack"/> reverses it.
        /// </summary>
        public static string Pack(IppMessage message)
        {
            return Convert.ToBase64String(message.GetBytes(false));
        }

        public static IppMessage Unpack(string packed)
        {
            var bytes = Convert.FromBase64String(packed);
            return new IppMessage(bytes, 0, bytes.Length);
        }

        public override string ToString()
        {
            return Dump();
        }

        void DefaultOperationAttributes()
        {
            OperationAttributes.Add(new IppAttribute(IppAttributeTag.Charset, "attributes-charset", "utf-8"));
            OperationAttributes.Add(new IppAttribute(IppAttributeTag.NaturalLanguage, "attributes-natural-language", "en"));
        }

        List<IppAttribute> GetGroup(IppAttributeTag tag)
        {
            switch (tag)
            {
                case IppAttributeTag.OperationAttributes: return OperationAttributes;
                case IppAttributeTag.JobAttributes: return JobAttributes;
                case IppAttributeTag.PrinterAttributes: return PrinterAttributes;
                case IppAttributeTag.UnsupportedAttributes: return UnsupportedAttributes;
                default: return null;
            }
        }

        static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A name may appear only once in a group, so a repeated name (the next job of a
        /// Get-Jobs reply, for example) starts a new group with the same tag.
        /// </summary>
        static void WriteGroup(Stream stream, IppAttributeTag groupTag, List<IppAttribute> attributes, bool always)
        {
            if (attributes.Count == 0 && !always)
                return;

            stream.WriteByte((byte)groupTag);
            var names = new HashSet<string>();
            foreach (var attr in attributes)
            {
                if (!names.Add(attr.Name))
                {
                    stream.WriteByte((byte)groupTag);
                    names.Clear();
                    names.Add(attr.Name);
                }
                Write(stream, attr.GetBytes());
            }
        }
    }
}
