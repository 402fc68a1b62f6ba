/*
 * Unit tests for IppMessage encoding and decoding, with no network involved. The first test
 * round-trips a Print-Job request, with nested collections, enum arrays and document data, through
 * GetBytes and the stream constructor, and then through Pack and Unpack. The second test checks
 * how repeated attribute names are split into groups, and the third checks that a truncated buffer
 * is rejected. MemoryJobDataStorage keeps document data in a byte array, which the decoder fills
 * through OpenWrite.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ElteLix.IppCore;
using Xunit;

namespace SecurePullPrint.Tests.IppCore
{
    public class IppMessageTests
    {
        [Fact]
        public void EncodedRequestDecodesToTheSameAttributes()
        {
            var request = new IppMessage(IppOperation.PrintJob);
            request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", new Uri("ipp://h/ipp/print/p")));
            request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithLanguage, "job-name", "report"));
            request.JobAttributes.Add(new IppAttribute(IppAttributeTag.Integer, "copies", 3));
            // The finishings go in as keyword strings under the Enum tag but are read back as
            // Finishings values, so decoding must map each string to its enum member.
            request.JobAttributes.Add(new IppAttribute(IppAttributeTag.Enum, "finishings", new[] { "staple-top-left", "fold-half-z" }));
            request.JobAttributes.Add(new IppAttribute(IppAttributeTag.BegCollection, "media-col", new Collection {
                new IppAttribute(IppAttributeTag.Keyword, "media-source", "tray-1"),
                new IppAttribute(IppAttributeTag.BegCollection, "media-size", new Collection { new IppAttribute(IppAttributeTag.Integer, "x-dimension", 21000) }) }));
            request.JobDataStorage = new MemoryJobDataStorage(Encoding.ASCII.GetBytes("DATA"));

            // Starts with null data, so whatever storage.GetBytes() returns afterwards can only
            // have come from decoding the message.
            var storage = new MemoryJobDataStorage(null);
            var decoded = new IppMessage(new MemoryStream(request.GetBytes(true)), storage);

            Assert.Equal(IppOperation.PrintJob, decoded.OperationId);
            Assert.Equal(request.RequestId, decoded.RequestId);
            Assert.Equal(new Version(2, 0), decoded.Version);
            // Two operation attributes that the request never added appear first, so encoding
            // inserts attributes-charset and attributes-natural-language ahead of printer-uri and
            // job-name.
            Assert.Equal(new[] { "attributes-charset", "attributes-natural-language", "printer-uri", "job-name" }, decoded.OperationAttributes.Select(x => x.Name));
            Assert.Equal("report", decoded.GetOperationAttr("job-name").GetValue<string>());
            Assert.Equal(3, decoded.GetJobAttr("copies").GetValue<int>());
            Assert.Equal(new[] { Finishings.StapleTopLeft, Finishings.FoldHalfZ }, decoded.GetJobAttr("finishings").GetValue<Finishings[]>());
            var mediaCol = decoded.GetJobAttr("media-col").GetValue<Collection>();
            Assert.Equal("tray-1", mediaCol.Single(x => x.Name == "media-source").GetValue<string>());
            // media-size is a collection nested inside media-col, so this checks that nesting
            // survives two levels deep.
            Assert.Equal(21000, mediaCol.Single(x => x.Name == "media-size").GetValue<Collection>().Single().GetValue<int>());
            Assert.Equal("DATA", Encoding.ASCII.GetString(storage.GetBytes()));
            // A second round trip through Pack and Unpack must reproduce the original request's
            // bytes exactly when both are encoded with false.
            Assert.Equal(request.GetBytes(false), IppMessage.Unpack(IppMessage.Pack(decoded)).GetBytes(false));
        }

        [Fact]
        public void RepeatedNameStartsANewGroup()
        {
            // A reply built from status, request id 7 and version 1.1, carrying two attributes
            // that share the name job-id.
            var reply = new IppMessage(IppStatusCode.StatusOk, 7, new Version(1, 1));
            reply.JobAttributes.Add(new IppAttribute(IppAttributeTag.Integer, "job-id", 1));
            reply.JobAttributes.Add(new IppAttribute(IppAttributeTag.Integer, "job-id", 2));

            var bytes = reply.GetBytes();
            var second = reply.JobAttributes[1].GetBytes();
            reply.JobAttributes.RemoveAt(1);

            // one more group tag before the second job-id
            Assert.Equal(reply.GetBytes().Length + 1 + second.Length, bytes.Length);
            // The encoding ends with one byte after the second attribute, so that attribute starts
            // at Length - 1 - second.Length and the extra group tag sits one byte before it.
            Assert.Equal((byte)IppAttributeTag.JobAttributes, bytes[bytes.Length - 2 - second.Length]);
            // Decoding puts both values back into JobAttributes in order, even though they were
            // written as two groups.
            Assert.Equal(new[] { 1, 2 }, new IppMessage(bytes, 0, bytes.Length).JobAttributes.Select(x => x.GetValue<int>()));
        }

        [Fact]
        public void TruncatedMessageThrows()
        {
            var bytes = new IppMessage(IppOperation.GetPrinterAttributes).GetBytes();
            // Cutting off the last three bytes must make decoding throw; any exception type is
            // accepted.
            Assert.ThrowsAny<Exception>(() => new IppMessage(bytes, 0, bytes.Length - 3));
        }
    }

    /// <summary>Document data kept in memory, for the tests.</summary>
    class MemoryJobDataStorage : IJobDataStorage
    {
        /// <summary>
        /// Null means no data yet: JobDataLength reports 0 and OpenRead returns an empty stream.
        /// </summary>
        byte[] data;

        public MemoryJobDataStorage(byte[] data) { this.data = data; }
        public int JobDataLength => data?.Length ?? 0;
        public Stream OpenRead() => new MemoryStream(data ?? new byte[0]);
        /// <summary>
        /// Each OpenWrite hands out a new stream, and data is replaced only when that stream is
        /// disposed. A writer that never disposes its stream leaves the previous bytes in place.
        /// </summary>
        public Stream OpenWrite() => new CapturingStream(bytes => data = bytes);
        public void Dispose() { }

        class CapturingStream : MemoryStream
        {
            readonly Action<byte[]> onClose;
            public CapturingStream(Action<byte[]> onClose) { this.onClose = onClose; }
            /// <summary>
            /// Delivers the bytes only on explicit disposal (disposing true), and takes them before
            /// the base stream is released.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) onClose(ToArray()); base.Dispose(disposing); }
        }
    }
}
