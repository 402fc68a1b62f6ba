using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace SecurePullPrint.JobParser
{
    /// <summary>
    /// Pcl6 stream header
    /// </summary>
    public class Pcl6StreamHeader : Pcl6Command
    {
        public PCL6StreamBinding Binding { get; private set; }
        public string ClassName { get; private set; }
        public string ClassVersion { get; private set; }
        public string ClassRevision { get; private set; }
        public string Comment { get; private set; }

        protected override void ParseInternal(Stream stream)
        {
            //first byte is the binding
            Binding = (PCL6StreamBinding)ReadByte(stream);

            // Only little-endian binding is accepted, since every multi-byte value in this parser
            // is read with that assumption.
            if (Binding != PCL6StreamBinding.LittleEndian)
            {
                throw new InvalidDataException("Only LittleEndian binding is supported in Pcl6 user stream.");
            }
            //Ignore second byte
            ReadByte(stream);

            //Rest of the header runs up to a line feed
            byte[] streamHeaderBytes = ReadToLineFeed(stream);

            //Semicolon separated (;)
            string[] streamHeaders = Encoding.UTF8.GetString(streamHeaderBytes).Split(new char[] { ';' }, 4);


            // Class name, version and revision are required. An empty header line yields 1 part
            // and throws.
            if (streamHeaders.Length < 3)
            {
                throw new InvalidDataException("Pcl6 stream header is missing madatory fields.");
            }

            //List of strings that describe the name of this stream.
            ClassName = streamHeaders[0];

            //Version number of the class name of the stream.
            ClassVersion = streamHeaders[1];

            //Revision number of the class name of the stream
            ClassRevision = streamHeaders[2];

            //Comment is optional
            Comment = streamHeaders.Length > 3 ? streamHeaders[3] : null;
        }

        /// <summary>
        /// Collects bytes up to the line feed, excluding it. The loop also exits once 1025 bytes
        /// are collected, which then throws, so the limit is 1024 bytes.
        /// </summary>
        private byte[] ReadToLineFeed(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            do
            {
                var b = ReadByte(stream);
                if (b == 0x0a) //LineFeed
                {
                    break;
                }
                bytes.Add(b);
            }
            while (bytes.Count <= 1024); //Hard coding stream header size <=1024 bytes

            if (bytes.Count > 1024)
            {
                throw new InvalidDataException("Pcl6 stream header larger than 1K is not supported.");
            }

            return bytes.ToArray();
        }

        public override string ToString()
        {
            return $"{ClassName};{ClassVersion};{ClassRevision};{Comment}";
        }

        internal override string Dump()
        {
            return $"{this}{Environment.NewLine}";
        }
    }
}
