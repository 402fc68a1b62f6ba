/*
 * Turns a length-prefixed binary protocol arriving on TCP sockets into print jobs that are spooled
 * to temp files and handed to a job manager, and keeps a cloud WebSocket connection up or down
 * according to settings, job state and server backoff requests. TcpParser keeps one SocketInfo per
 * socket: OnReceive appends the bytes, handles every complete packet and returns the concatenated
 * reply packets, and OnClose fails any jobs still open on that socket. A job moves through a start
 * packet that opens a temp file, data packets appended to that file, and an end packet that
 * finalizes it and adds it to the job manager. CloudConnector builds the WebSocket client with a
 * login name and an authorization provider, and Start registers an RPC host and makes a first
 * connect-or-stop decision. After that, settings and job events repeat that decision, and backoff
 * events set one-shot pause and resume timers that stop and restart the client.
 */
using Evritro.Mps.JsonRpc;
using Evritro.Mps.JsonRpc.WebSockets;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.PrintScout.Common;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using ElteLix.SecurePullPrint.Service.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Logger = ElteLix.SecurePullPrint.Core.Logger;

namespace ElteLix.SecurePullPrint.Service
{

    internal static class DicionaryExtensions
    {
        /// <summary>
        /// Not declared as an extension method, so it is called as
        /// DicionaryExtensions.TryGetValue(map, key). The found string is converted with
        /// Convert.ChangeType, so { "Port": "9100" } read as int gives 9100, while "abc" throws a
        /// FormatException that is caught and gives defaultValue. A null map also ends up in the
        /// catch and gives defaultValue, so this method does not throw for those inputs.
        /// </summary>
        public static T TryGetValue<T>(IDictionary<string, string> map, string key, T defaultValue = default(T), bool logMissingKey = false)
        {
            try
            {
                if (map.TryGetValue(key, out string value))
                {
                    return (T)Convert.ChangeType(value, typeof(T));
                }

                // A missing key is logged only on request, but a conversion error is always logged
                // at verbose level.
                if (logMissingKey)
                {
                    Logger.Log("[DicionaryExtensions.TryGetValue] Warning, missing key {0}. Return default value {1}.", key, defaultValue);
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("[DicionaryExtensions.TryGetValue] Return default value due to conversion error '{0}'", ex.Message);
            }

            return defaultValue;
        }
    }

    /// <summary>
    /// Wire format shared by readers and builders: a 24-byte header made of an Int32 packet type,
    /// an Int32 total length that includes the header, and a 16-byte job GUID, followed by a
    /// type-specific body. Integers use BitConverter, so they are in machine byte order.
    /// </summary>
    internal sealed class TcpParser
    {
        // DocPacket data for each job
        class SocketInfo
        {
            /// <summary>
            /// State of one job between its start and end packets; it owns the open write stream to
            /// the job's temp file.
            /// </summary>
            class InProgJob
            {
                public System.IO.Stream stream;
                public Job jobInfo;
                private readonly PjlContentExtractor pjlContentExtractor;

                /// <summary>
                /// The PJL extractor, the write stream and the job's JobDataProvider all point at
                /// the same temp file. This lets the job manager read the raw data later through
                /// jobInfo.JobDataProvider.
                /// </summary>
                public InProgJob(Job jobInfo)
                {
                    var tempFileJobDataProvider = new TempFileJobDataProvider();
                    pjlContentExtractor = new PjlContentExtractor(tempFileJobDataProvider.TempFilename, arg => Logger.Log(arg));
                    stream = tempFileJobDataProvider.OpenWrite();
                    this.jobInfo = jobInfo;
                    this.jobInfo.JobDataProvider = tempFileJobDataProvider;
                }

                /// <summary>
                /// Closes the stream first, so the temp file is complete before the PJL extractor
                /// reads it and before the job is handed over.
                /// </summary>
                public void FinalizeStorePrintJob(IJobManager jobManager, bool success)
                {
                    stream?.Close();

                    if (success)
                    {
                        // Any value the extractor returns as null keeps the value already on the
                        // job, which is the one from the start packet.
                        pjlContentExtractor.ExtractIfEnabled(jobInfo.DocumentName, out string username, out string domain, out string docName);

                        jobInfo.DocumentName = docName ?? jobInfo.DocumentName;
                        jobInfo.User.Name = username ?? jobInfo.User.Name;
                        jobInfo.User.Domain = domain ?? jobInfo.User.Domain;

                        // The email is built only when the PJL gave a domain. For example, name
                        // "user1" with domain "corp" gives "user1@corp", using the name after any
                        // PJL override.
                        if (domain != null)
                        {
                            jobInfo.User.Email = $"{jobInfo.User.Name}@{jobInfo.User.Domain}";
                        }

                        jobManager.AddJobWithRawData(jobInfo);
                    }
                    else
                    {
                        // A failed job never reaches the job manager. Its temp-file provider is
                        // disposed when it supports IDisposable.
                        if (jobInfo.JobDataProvider is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }

                        Logger.LogError("[InProgJob.FinalizeStorePrintJob] Failed to process job '{0}'.", jobInfo.Identifier);
                    }
                }
            }

            private IJobManager jobManager;
            /// <summary>
            /// Holds bytes received but not yet parsed, across OnReceive calls. Packets may be
            /// split or joined freely across receives.
            /// </summary>
            List<byte> buffer = new List<byte>();
            /// <summary>
            /// In-progress jobs on this socket, keyed by the GUID from the packet header.
            /// </summary>
            Dictionary<Guid, InProgJob> jobs = new Dictionary<Guid, InProgJob>();
            /// <summary>
            /// Scratch space for the length field. FullPacketRecieved fills it and ProcessPacket
            /// reads it back, so ProcessPacket checks FullPacketRecieved before using it.
            /// </summary>
            byte[] header = new byte[4];

            public SocketInfo(IJobManager jobManager)
            {
                this.jobManager = jobManager;
            }

            public void AddToBuffer(byte[] rawBytes)
            {
                buffer.AddRange(rawBytes);
            }

            /// <summary>
            /// Finalizes every open job as failed, so their temp-file providers are disposed and
            /// none is added to the job manager.
            /// </summary>
            public void Close() // socket was closed abruptly - clean any resources we have left
            {
                foreach (var job in this.jobs.Values)
                {
                    job.FinalizeStorePrintJob(jobManager, success: false);
                }

                this.jobs.Clear();
            }

            public bool FullPacketRecieved
            {
                get
                {
                    // Length bytes can only be read after a full 24-byte header has arrived.
                    if (this.buffer.Count < TcpParser.PacketHeaderLength) // all packets are at least 24 bytes in size
                        return false; // we don't have enough bytes to read the header yet
                    // Bytes 4 to 7 of the buffer hold the total packet length.
                    buffer.CopyTo(4, header, 0, 4); // the second 4 bytes of the header give the total length of the packet
                    // For example, with 30 buffered bytes a length of 28 returns true and a length
                    // of 40 returns false until more data arrives. A negative or header-only
                    // length also returns true, and ProcessPacket then discards the buffer.
                    return (BitConverter.ToInt32(header, 0) <= this.buffer.Count); // we have sufficient bytes to perform processing on this packet
                }
            }

            /// <summary>
            /// Handles at most one packet per call. OnReceive calls it repeatedly while a full
            /// packet is buffered, and every call appends exactly one reply packet unless the
            /// buffer is discarded.
            /// </summary>
            public void ProcessPacket(List<byte> reply)
            {
                if (!this.FullPacketRecieved)
                    return;
                // we can safely assume that the buffer has at least a packets worth of data in it now

                int packetLength = BitConverter.ToInt32(this.header, 0);

                // A length of 24 or less, including a negative length, cannot carry a body. The
                // whole buffer is dropped, along with any packets queued behind it, and no reply
                // is produced.
                if (packetLength <= TcpParser.PacketHeaderLength)
                {
                    // most likely some error has occurred, lets just clear our buffer
                    buffer.Clear();
                    return;
                }

                // The packet is copied out before it is removed from the buffer, so the handlers
                // get a stand-alone array whose Length equals the declared packet length.
                byte[] newPacket = new byte[packetLength];
                buffer.CopyTo(0, newPacket, 0, packetLength);
                bool replyValue = false; // most messages aren't expected to reply
                Guid jobId = TcpParser.ExtractGuid(newPacket); // all messages have a job id (guid) embedded in them after the packet length
                // After the removal the next packet, if any, starts at buffer index 0, which
                // FullPacketRecieved relies on.
                buffer.RemoveRange(0, packetLength); // lets remove the packet we're currently processing now so we can move on to the next.

                // Unknown packet types fall through with replyValue false. They still get a 0
                // reply and also abort any open job with the same GUID.
                switch (TcpParser.ExtractPacketType(newPacket))
                {
                    case PacketType.DocStartMessage:
                        replyValue = this.ParseDocStartPacket(newPacket, jobId);
                        break;
                    case PacketType.WritePortMessage:
                        replyValue = this.ParseWritePortPacket(newPacket, jobId);
                        break;
                    case PacketType.DocEndMessage:
                        replyValue = this.ParseDocEndPacket(newPacket, jobId);
                        break;
                    case PacketType.ReplyMessage:
                        replyValue = SocketInfo.ParseReplyPacket(newPacket);
                        break;
                    default:
                        break;
                }

                // The reply echoes the incoming GUID with 1 for success and 0 for failure.
                // Incoming reply packets are answered too.
                ConstructReply(reply, jobId, replyValue);

                // Any failed packet aborts the open job with that GUID. For example, a second
                // start packet with a GUID already in use returns false, and the job that was
                // already in progress is then removed here and finalized as failed.
                if (!replyValue && this.jobs.TryGetValue(jobId, out InProgJob job))
                {
                    this.jobs.Remove(jobId);
                    // The job is removed before it is finalized, so it cannot be finalized twice
                    // even when finalizing throws.
                    try
                    {
                        job.FinalizeStorePrintJob(jobManager, success: false);
                    }
                    catch
                    {
                        // just in case this tries to dispose a job which was never added. 
                    }
                }
            }

            /// <summary>
            /// Reads four packed strings in sequence after the header: document name, printer name,
            /// owner and submit time. Each string is an Int32 byte count followed by UTF-16
            /// little-endian bytes, so "AB" takes 4 + 4 = 8 bytes, and the offset moves by that
            /// amount each time.
            /// </summary>
            private bool ParseDocStartPacket(byte[] packet, Guid guid)
            {
                Logger.Log("Received start of job message for job '{0}'.", guid);

                int offset = TcpParser.PacketHeaderLength;  // 4 bytes packet type, 4 bytes packet length, 16 bytes jobId
                string docName;
                string printerName;
                string owner;
                string submitTime;
                // ExtractString throws ArgumentOutOfRangeException, which derives from
                // ArgumentException, so a truncated or oversized string lands in this catch.
                try
                {
                    docName = TcpParser.ExtractString(packet, offset);
                    offset += TcpParser.CalcBytesToPackString(docName);
                    printerName = TcpParser.ExtractString(packet, offset);
                    offset += TcpParser.CalcBytesToPackString(printerName);
                    owner = TcpParser.ExtractString(packet, offset);
                    offset += TcpParser.CalcBytesToPackString(owner);
                    submitTime = TcpParser.ExtractString(packet, offset);
                    offset += TcpParser.CalcBytesToPackString(submitTime);
                }
                catch (ArgumentException)
                {
                    Logger.LogError("[TcpParser.ParseDocStartPacket] Malformed start of job message for job '{0}'.", guid);
                    return false;
                }

                DateTime submittedTime;
                // DateTime.TryParse without a culture argument uses the current culture, so how
                // the submit time is read depends on the host's regional settings.
                if (!DateTime.TryParse(submitTime, out submittedTime))
                {
                    Logger.LogError("[TcpParser.ParseDocStartPacket] Invalid submit time for job '{0}'.", guid);
                    return false;
                }

                // the owner from SendDocStart is the name of the application (which was initiated by him). and not the actual user who performed the print action!
                // strip the application name, if an user name is included
                if (owner.Contains(" ("))
                {
                    // Keeps only the text before the first " (", so "user1 (Application)" becomes
                    // "user1".
                    string newOwner = owner.Split(new string[] { " (" }, 2, StringSplitOptions.None).FirstOrDefault();
                    Logger.Log("Sanitize owner from '{0}' to '{1}'.", owner, newOwner);
                    owner = newOwner;
                }

                Job job = new Job()
                {
                    Identifier = guid,
                    User = new User() { Name = owner },
                    DocumentName = docName,
                    SubmittedTime = submittedTime,
                };

                // The check comes after the Job is built but before the InProgJob, so no temp file
                // is created for a duplicate GUID.
                if (this.jobs.ContainsKey(guid))
                {
                    // job with that guid already in progress. we can't process this guy..
                    return false;
                }

                // Creating the InProgJob opens the temp file. From here the job must be finalized,
                // either by an end packet, a failed packet or Close.
                this.jobs.Add(guid, new InProgJob(job));
                return true;
            }

            /// <summary>
            /// Needs a known job and at least 28 bytes. The Int32 at offset 24 is the success flag,
            /// and any nonzero value counts as success. Any bytes after the flag are not read here.
            /// </summary>
            private bool ParseDocEndPacket(byte[] packet, Guid guid)
            {
                Logger.Log("Received end of job message for job '{0}'.", guid);
                InProgJob job = null;
                if (!this.jobs.TryGetValue(guid, out job))
                {
                    return false;
                }
                // 4 bytes packet type, 4 bytes packet length, 16 bytes jobId, 4 bytes success
                if (packet.Length < 28)
                {
                    return false;
                }
                // A cancel flag of 0 still returns true when finalizing succeeds, because the
                // reply reports that the packet was handled, not whether the print succeeded.
                bool success = BitConverter.ToInt32(packet, TcpParser.PacketHeaderLength) != 0;
                bool result = false;
                try
                {
                    this.jobs.Remove(guid);
                    job.FinalizeStorePrintJob(jobManager, success);
                    result = true;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "[TcpParser.ParseDocEndPacket] An error occurred while finalizing job '{0}'. {1}", guid, e.Message);
                }
                return result;
            }

            /// <summary>
            /// True only when the packet carries a nonzero Int32 flag at offset 24. The GUID is not
            /// matched against any job.
            /// </summary>
            private static bool ParseReplyPacket(byte[] packet)
            {
                return packet.Length >= 28 && BitConverter.ToInt32(packet, TcpParser.PacketHeaderLength) != 0;
            }

            /// <summary>
            /// The Int32 at offset 24 gives the data byte count, and the data starts at offset 28.
            /// The count must fit in the packet, so a 1028-byte packet can carry at most 1000
            /// bytes.
            /// </summary>
            private bool ParseWritePortPacket(byte[] packet, Guid guid)
            {
                Logger.LogVerbose("Received {0} bytes of job data for job '{1}'.", packet.Length, guid);

                InProgJob job;
                if (!this.jobs.TryGetValue(guid, out job))
                {
                    return false;
                }

                if (packet.Length < 28)
                {
                    return false;
                }

                int byteCount = BitConverter.ToInt32(packet, TcpParser.PacketHeaderLength);  // 4 bytes packet type, 4 bytes packet length, 16 bytes jobId
                if (byteCount < 0 || byteCount > packet.Length - 28)
                {
                    return false;
                }
                try
                {
                    // A failed write returns false, which makes ProcessPacket abort and dispose
                    // the job.
                    job.stream.Write(packet, 28, byteCount); // 28 bytes includes the node for the actual job data
                }
                catch
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Builds a 28-byte packet: a ReplyMessage header whose length is 24 + 4, the same
            /// GUID, and an Int32 1 or 0.
            /// </summary>
            private static void ConstructReply(List<byte> reply, Guid jobId, bool ok)
            {
                List<byte> bytes = TcpParser.BuildPacketHeader(PacketType.ReplyMessage, jobId, 4);
                int intVal = ok ? 1 : 0;
                bytes.AddRange(BitConverter.GetBytes(intVal));
                reply.AddRange(bytes.ToArray());
            }


        }

        private IJobManager jobManager;
        public TcpParser(IJobManager jobManager)
        {
            if (jobManager == null)
            {
                throw new ArgumentNullException("jobManager");
            }
            this.jobManager = jobManager;
        }

        /// <summary>
        /// One parsing state per socket. The lock guards only this dictionary, and buffering and
        /// parsing run outside it.
        /// </summary>
        private Dictionary<System.Net.Sockets.Socket, SocketInfo> socketInfos = new Dictionary<System.Net.Sockets.Socket, SocketInfo>();
        object lockObject = new object();

        /// <summary>
        /// The first data from a socket creates its state. The returned array joins one 28-byte
        /// reply per processed packet, so it is empty when only part of a packet has arrived so
        /// far.
        /// </summary>
        public byte[] OnReceive(System.Net.Sockets.Socket socket, byte[] rawOctets)
        {
            SocketInfo info = null;
            lock (lockObject)
            {
                if (!this.socketInfos.TryGetValue(socket, out info))
                {
                    info = new SocketInfo(jobManager);
                    this.socketInfos.Add(socket, info);
                }
            }

            info.AddToBuffer(rawOctets);

            List<byte> reply = new List<byte>();
            // The loop ends because each pass either removes a whole packet from the buffer or
            // clears the buffer.
            while (info.FullPacketRecieved)
            {
                info.ProcessPacket(reply);
            }

            return reply.ToArray();
        }

        /// <summary>
        /// called when a client disconnects
        /// </summary>
        /// <param name="socket"></param>
        public void OnClose(System.Net.Sockets.Socket socket)
        {
            // An unknown socket does nothing. Close runs outside the lock because it finalizes
            // jobs and does file I/O.
            SocketInfo info = null;
            lock (lockObject)
            {
                if (this.socketInfos.TryGetValue(socket, out info))
                {
                    this.socketInfos.Remove(socket);
                }
            }

            if (info != null)
            {
                info.Close();
            }
        }


        /// <summary>
        /// 4 bytes of type, 4 bytes of length and 16 bytes of GUID.
        /// </summary>
        public const int PacketHeaderLength = 24;

        #region Parsing Helpers
        /// <summary>
        /// Reads the first Int32. Values with no PacketType member still cast and are handled by
        /// the default branch.
        /// </summary>
        public static PacketType ExtractPacketType(byte[] packet)
        {
            return (PacketType)BitConverter.ToInt32(packet, 0);
        }

        /// <summary>
        /// Reads bytes 8 to 23. The Guid(byte[]) constructor matches the Guid.ToByteArray layout
        /// that BuildPacketHeader writes.
        /// </summary>
        public static Guid ExtractGuid(byte[] packet)
        {
            byte[] guidBytes = new byte[16];
            Array.Copy(packet, 8, guidBytes, 0, 16);
            return new Guid(guidBytes);
        }

        /// <summary>
        /// Checks that the 4-byte length field and then the declared bytes both lie inside the
        /// packet, and throws ArgumentOutOfRangeException if not. A byte count of 0 gives an empty
        /// string.
        /// </summary>
        private static string ExtractString(byte[] packet, int offset)
        {
            if (offset < 0 || offset > packet.Length - 4)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            int byteLen = BitConverter.ToInt32(packet, offset);
            if (byteLen < 0 || byteLen > packet.Length - offset - 4)
            {
                throw new ArgumentOutOfRangeException(nameof(packet));
            }
            return new string(System.Text.Encoding.Unicode.GetChars(packet, offset + 4, byteLen));
        }
        #endregion

        #region Packet Builders

        /// <summary>
        /// Create a start job packet to be sent to the print client.
        /// 
        /// The packet format looks as follows
        /// 
        /// Packet Type - Int32
        /// Total Packet Length - Int32
        /// Job Id - Guid (16 Byte Array)
        /// Doc Name (See String Pack Below)
        /// Printer Name (See String Pack Below)
        /// Owner (See String Pack Below)
        /// 
        /// Values Packed in a String are Packed as follows
        /// String Length - Int32, following by the bytes of the Unicode string
        /// Note: Unicode is 2 byte wide per character
        /// </summary>
        public static byte[] MakeDocStartPacket(Guid jobId, string docName, string printerName, string owner)
        {
            // Start
            List<byte> packet = TcpParser.BuildPacketHeader(PacketType.DocStartMessage, jobId, TcpParser.CalcBytesToPackString(docName) + TcpParser.CalcBytesToPackString(printerName) + TcpParser.CalcBytesToPackString(owner));

            // Add our strings...
            TcpParser.AppendString(packet, docName);
            TcpParser.AppendString(packet, printerName);
            TcpParser.AppendString(packet, owner);

            // Return in array form.
            return packet.ToArray();
        }

        /// <summary>
        /// Create a write to port packet to be sent to the print client.
        /// 
        /// The packet format looks as follows
        /// 
        /// Packet Type - Int32
        /// Total Packet Length - Int32
        /// Job Id - Guid (16 Byte Array)
        /// Size of Job Buffer - Int32
        /// Job Bytes... 
        /// </summary>
        public static byte[] MakeWritePortPacket(Guid jobId, byte[] jobData)
        {
            // Start
            List<byte> packet = TcpParser.BuildPacketHeader(PacketType.WritePortMessage, jobId, 4 + jobData.Length);

            // Add buffer size
            TcpParser.AppendInt(packet, jobData.Length);

            // Add buffer
            packet.AddRange(jobData);

            // Return in array form.
            return packet.ToArray();
        }

        /// <summary>
        /// Create a end job packet to be sent to the print client.
        /// 
        /// The packet format looks as follows
        /// 
        /// Packet Type - Int32
        /// Total Packet Length - Int32
        /// Job Id - Guid (16 Byte Array)
        /// Print Job State (1-Success 0-Cancel) - Int32
        /// Job Info - String
        /// 
        /// </summary>
        public static byte[] MakeDocEndPacket(Guid jobId, bool success, string jobInfo)
        {
            // Start
            List<byte> packet = TcpParser.BuildPacketHeader(PacketType.DocEndMessage, jobId, 4 + TcpParser.CalcBytesToPackString(jobInfo));

            // Add success Flag
            TcpParser.AppendInt(packet, success ? 1 : 0);

            // Add Job Info
            TcpParser.AppendString(packet, jobInfo);

            // Return in array form.
            return packet.ToArray();
        }

        /// <summary>
        /// The length field is 24 + dataLength, so the caller must append exactly dataLength bytes
        /// afterwards. For example, MakeWritePortPacket with 100 data bytes passes 104 and writes a
        /// length of 128.
        /// </summary>
        public static List<byte> BuildPacketHeader(PacketType packetType, Guid jobId, int dataLength)
        {
            List<byte> packet = new List<byte>();

            // Start
            TcpParser.AppendInt(packet, (Int32)packetType); // Packet Type
            TcpParser.AppendInt(packet, TcpParser.PacketHeaderLength + dataLength); // Packet Length
            packet.AddRange(jobId.ToByteArray()); // Add Job Id

            // ready for more data to add to packet
            return packet;
        }

        /// <summary>
        /// Length * 2 is the UTF-16 byte count that Encoding.Unicode.GetBytes produces, which
        /// matches what ExtractString reads back.
        /// </summary>
        public static void AppendString(List<byte> packet, string toPack)
        {
            TcpParser.AppendInt(packet, toPack.Length * 2); // Add string Length
            packet.AddRange(System.Text.Encoding.Unicode.GetBytes(toPack)); // Add String
        }

        /// <summary>
        /// BitConverter.GetBytes gives 4 bytes in machine byte order, the same order the readers
        /// use.
        /// </summary>
        public static void AppendInt(List<byte> packet, int toPack)
        {
            packet.AddRange(BitConverter.GetBytes(toPack));
        }

        /// <summary>
        /// For example, "Doc" needs 4 + 3 * 2 = 10 bytes. The start-packet parser uses this to step
        /// past each string.
        /// </summary>
        public static int CalcBytesToPackString(string toPack)
        {
            return 4 + toPack.Length * 2; // Need to account for Length and 2 Bytes per character..
        }

        #endregion
    }

    /// <summary>
    /// A connector linking a SecurePullPrint service to the cloud.
    /// </summary>
    internal sealed class CloudConnector : ICloudConnector
    {
        /// <summary>
        /// Created once in the constructor and then started and stopped many times, by the state
        /// handler and by the backoff timers.
        /// </summary>
        private readonly WebSocketExchangeClient webSocketExchangeClient;
        private readonly IClientSiteService jobServiceImpl;
        private readonly IServerNotifyBackoffEvent serverNotifyBackoffEvent;
        private readonly ISettingsManager settingsManager;
        private readonly IJobManager jobManager;

        /// <summary>
        /// Sent to the server as part of the client info, together with the agent version and the
        /// platform type.
        /// </summary>
        private const string ClientApiVersion = "5";
        /// <summary>
        /// Read from the assembly's file version attribute. When that attribute is absent, "0.0" is
        /// used.
        /// </summary>
        private static System.Version agentVersion = new Version((typeof(CloudConnector).Assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute)).FirstOrDefault<Attribute>() as AssemblyFileVersionAttribute)?.Version ?? "0.0");

        /// <summary>
        /// Guards the two timer fields, so that scheduling and clearing do not interleave.
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// Builds and configures the client but does not connect, because connecting is left to
        /// Start. The URI and identity are checked before the client is built, and the other
        /// dependencies after.
        /// </summary>
        public CloudConnector(
            string webSocketUri,
            bool bypassServerCertificateCheck,
            bool isPrintServer,
            IWebProxyProvider webProxyProvider,
            ISettingsManager settingsManager,
            IJobManager jobManager,
            IClientSiteService jobServiceImpl,
            IServerNotifyBackoffEvent serverNotifyBackoffEvent,
            ISecurePullPrintIdentity sppIdentity)
        {
            if (string.IsNullOrEmpty(webSocketUri))
            {
                throw new ArgumentNullException("webSocketUri");
            }

            if (sppIdentity == null)
            {
                throw new ArgumentNullException(nameof(sppIdentity));
            }

            string groupName = isPrintServer ? "printscout-server-group" : "scout-group";
            // The login name is customer id, group and machine id joined with '#', for example
            // "C1#scout-group#M1".
            string loginName = $"{sppIdentity.CustomerId}#{groupName}#{sppIdentity.MachineId}";

            var additionalClientInfo = new Dictionary<string, string>
            {
                { "ClientVersion", agentVersion.ToString() },
                { "ClientApiVersion", ClientApiVersion },
                { "ClientType", (Utilities.MacOS) ? "MacPrintScout" : "WindowsPrintScout" }
            };

            // The proxy is supplied through a delegate so the client can fetch it when needed. A
            // null provider yields a null proxy through the ?. operator.
            webSocketExchangeClient = new WebSocketExchangeClient(webSocketUri, loginName, () => webProxyProvider?.GetWebProxy(), bypassServerCertificateCheck);
            // The dictionary is built once and the same instance is returned on every call.
            webSocketExchangeClient.AdditionalClientInfoProvider = () => additionalClientInfo;
            webSocketExchangeClient.AuthorizationProvider = new RsaAuthorizationProvider(sppIdentity);
            IsPrintServer = isPrintServer;
            this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            this.jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
            this.jobServiceImpl = jobServiceImpl ?? throw new ArgumentNullException(nameof(jobServiceImpl));
            this.serverNotifyBackoffEvent = serverNotifyBackoffEvent ?? throw new ArgumentNullException(nameof(serverNotifyBackoffEvent));
        }

        /// <summary>
        /// Sets the JsonRpc library's static log redirect for the whole process. Error and above go
        /// to LogError, Info and above to Log, and everything else to LogVerbose.
        /// </summary>
        static CloudConnector()
        {
            Evritro.Mps.JsonRpc.Logger.Redirect = logData =>
            {
                if (logData.Level >= Evritro.Mps.JsonRpc.LogLevel.Error)
                {
                    Logger.LogError("[SiteConnector] {0}", logData.Message);
                }
                else if (logData.Level >= Evritro.Mps.JsonRpc.LogLevel.Info)
                {
                    Logger.Log("[SiteConnector] {0}", logData.Message);
                }
                else
                {
                    Logger.LogVerbose("[SiteConnector] {0}", logData.Message);
                }
            };
        }

        /// <summary>
        /// The RPC handler is registered before any connection is made. The first state check runs
        /// before events are subscribed, and because lastLocalState is still null it always reaches
        /// a start-or-stop decision.
        /// </summary>
        public void Start()
        {
            // Allow for this host to accept RPC - this handover subsequent RPC to IJobService
            var jobServiceHost = new JsonRpcServiceHost<IClientSiteService>(jobServiceImpl);
            webSocketExchangeClient.AddRemoteRequestHandler(jobServiceHost);

            this.ScheduleWhenLocalStateChanged(this, EventArgs.Empty);
            this.SubscribeEvents();
        }

        /// <summary>
        /// Unsubscribing first stops events from restarting the client after it has been stopped.
        /// </summary>
        public void Stop()
        {
            this.UnsubscribeEvents();
            webSocketExchangeClient.Stop();
        }

        /// <summary>
        /// Used both for the percentage roll and for the random pause delay.
        /// </summary>
        private Random random = new Random();

        /// <summary>
        /// Removing the handlers first means repeated calls do not attach them twice.
        /// </summary>
        private void SubscribeEvents()
        {
            this.UnsubscribeEvents();
            this.settingsManager.SettingsChanged += this.ScheduleWhenLocalStateChanged;
            this.jobManager.JobAdded += this.ScheduleWhenLocalStateChanged;
            this.jobManager.JobReleased += this.ScheduleWhenLocalStateChanged;
            this.jobManager.LocalJobPurged += this.ScheduleWhenLocalStateChanged;
            this.serverNotifyBackoffEvent.NotifyBackoffEvent += this.ScheduleOnNotifyBackoffEvent;
        }

        private void UnsubscribeEvents()
        {
            this.settingsManager.SettingsChanged -= this.ScheduleWhenLocalStateChanged;
            this.jobManager.JobAdded -= this.ScheduleWhenLocalStateChanged;
            this.jobManager.JobReleased -= this.ScheduleWhenLocalStateChanged;
            this.jobManager.LocalJobPurged -= this.ScheduleWhenLocalStateChanged;
            this.serverNotifyBackoffEvent.NotifyBackoffEvent -= this.ScheduleOnNotifyBackoffEvent;
        }

        /// <summary>
        /// A snapshot of the inputs to the connect decision, compared field by field to spot real
        /// changes.
        /// </summary>
        class LocalState
        {
            public LocalState(bool securePullPrintEnabled, bool isPrintServer, bool isJobStorageOnPremiseOnly, bool hasLocalJobs)
            {
                this.SecurePullPrintEnabled = securePullPrintEnabled;
                this.IsPrintServer = isPrintServer;
                this.IsJobStorageOnPremiseOnly = isJobStorageOnPremiseOnly;
                this.HasLocalJobs = hasLocalJobs;
            }

            public bool SecurePullPrintEnabled { get; }
            public bool IsPrintServer { get; }
            public bool IsJobStorageOnPremiseOnly { get; }
            public bool HasLocalJobs { get; }

            public override string ToString()
            {
                return $"IsPrintServer:{IsPrintServer}, IsJobStorageOnPremiseOnly:{IsJobStorageOnPremiseOnly}, HasLocalJobs:{HasLocalJobs}";
            }

            /// <summary>
            /// The same instance, or two nulls, counts as the same. A single null counts as
            /// different. Otherwise all four flags must match.
            /// </summary>
            public static bool Same(LocalState s1, LocalState s2)
            {
                if (s1 == s2) return true;
                if (s1 == null || s2 == null) return false;
                return s1.SecurePullPrintEnabled == s2.SecurePullPrintEnabled
                    && s1.IsPrintServer == s2.IsPrintServer
                    && s1.IsJobStorageOnPremiseOnly == s2.IsJobStorageOnPremiseOnly
                    && s1.HasLocalJobs == s2.HasLocalJobs;
            }
        }

        /// <summary>
        /// The last snapshot that was acted on. It is updated only when a change is detected, and
        /// the backoff handler reads it as well.
        /// </summary>
        private LocalState lastLocalState;

        /// <summary>
        /// Runs on every settings or job event but acts only when the snapshot differs. The checks
        /// run in this order: stop when the feature is disabled with no local jobs, stop in
        /// Blueprint serverless mode with no local jobs, otherwise start if any of the start
        /// conditions hold.
        /// </summary>
        private void ScheduleWhenLocalStateChanged(object sender, EventArgs e)
        {
            var localState = this.GetLocalState();
            if (LocalState.Same(localState, this.lastLocalState))
            {
                Logger.LogVerbose("[CloudConnector.ScheduleWhenLocalStateChanged] No changes detected.");
                return;
            }

            this.lastLocalState = localState;

            Logger.LogVerbose("[CloudConnector.ScheduleWhenLocalStateChanged] LocalState {0}", localState);

            // Any real change cancels a pending pause but keeps a pending resume timer.
            this.ClearConnectionPauseTimer();

            // Local jobs keep the connection alive even while the feature flag is off.
            if (!localState.SecurePullPrintEnabled && !localState.HasLocalJobs)
            {
                Logger.Log("[CloudConnector.ScheduleWhenLocalStateChanged] Stop as SecurePullPrint not enabled.");
                webSocketExchangeClient.Stop();
                return;
            }

            if (ServiceLocator.Registry.IsBlueprintServerlessMode && !localState.HasLocalJobs)
            {
                Logger.Log("[CloudConnector.ScheduleWhenLocalStateChanged] Stop as no local jobs in Blueprint mode.");
                webSocketExchangeClient.Stop();
                return;
            }

            if (localState.IsPrintServer)
            {
                Logger.Log("[CloudConnector.ScheduleWhenLocalStateChanged] Resume as isPrintServer.");
                webSocketExchangeClient.Start();
            }
            else if (!localState.IsJobStorageOnPremiseOnly)
            {
                Logger.Log("[CloudConnector.ScheduleWhenLocalStateChanged] Resume as job store location is not OnPremiseOnly.");
                webSocketExchangeClient.Start();
            }
            else if (localState.HasLocalJobs)
            {
                Logger.Log("[CloudConnector.ScheduleWhenLocalStateChanged] Resume as local jobs detected.");
                webSocketExchangeClient.Start();
            }
            else if (this.connectionResumeTimer == null)
            {
                Logger.Log("[CloudConnector.ScheduleWhenLocalStateChanged] Start as no resume scheduled.");
                webSocketExchangeClient.Start();
            }
            else
            {
                Logger.Log("[CloudConnector.ScheduleWhenLocalStateChanged] Skip as no local jobs, and job store is OnPremiseOnly.");
            }
        }

        /// <summary>
        /// A Mandatory backoff is always scheduled. Other types are skipped on a print server or
        /// while local jobs exist, where the job count is queried fresh rather than taken from the
        /// snapshot. Action types not handled below do nothing.
        /// </summary>
        private void ScheduleOnNotifyBackoffEvent(object sender, NotifyBackoffEvent backoff)
        {
            LocalState localState = this.lastLocalState ?? this.GetLocalState();

            if (backoff.ActionType == NotifyBackoffActionType.Mandatory)
            {
                Logger.Log("[CloudConnector.ScheduleOnNotifyBackoffEvent] Schedule a mandatory pause.");
                this.ScheduleConnectionBackoff(backoff.DelayUptoSeconds, backoff.BackoffMinutes);
            }
            else if (localState.IsPrintServer)
            {
                // ignore Cloud request if this computer is running with a print service.
                Logger.Log("[CloudConnector.ScheduleOnNotifyBackoffEvent] Skip, as is print server.");
                return;
            }
            else if (this.jobManager.GetLocalStoreJobCount() > 0)
            {
                // ignore Cloud request if this computer has local jobs and the job manager still needs to this device.
                Logger.Log("[CloudConnector.ScheduleOnNotifyBackoffEvent] Skip, as local jobs detected.");
                return;
            }
            else if (backoff.ActionType == NotifyBackoffActionType.Advisory)
            {
                Logger.Log("[CloudConnector.ScheduleOnNotifyBackoffEvent] Schedule an advised pause.");
                this.ScheduleConnectionBackoff(backoff.DelayUptoSeconds, backoff.BackoffMinutes);
            }
            else if (backoff.ActionType == NotifyBackoffActionType.ByPercentage)
            {
                // Next(100) returns 0 to 99, so a Percentage of 30 schedules a pause for 30 of the
                // 100 possible values. Any value of 100 or more always schedules, and 0 or less
                // never does.
                if (backoff.Percentage > this.random.Next(100))
                {
                    Logger.Log("[CloudConnector.ScheduleOnNotifyBackoffEvent] Schedule a pause as selected in {0} percent.", backoff.Percentage);
                    this.ScheduleConnectionBackoff(backoff.DelayUptoSeconds, backoff.BackoffMinutes);
                }
                else
                {
                    Logger.Log("[CloudConnector.ScheduleOnNotifyBackoffEvent] Skip, as not selected in {0} percent.", backoff.Percentage);
                }
            }
        }

        /// <summary>
        /// The two timers are one-shot, created with a due time and Timeout.Infinite as the period.
        /// </summary>
        private Timer connectionPauseTimer;
        private Timer connectionResumeTimer;

        /// <summary>
        /// The pause delay is random in [0, max(1, delayUptoSeconds)). The resume time is that
        /// delay plus backoffMinutes * 60, but never less than the delay plus 5. For example, a
        /// delay of 17 with 10 minutes resumes at 617 s, and with 0 minutes at 22 s. A
        /// delayUptoSeconds of 0 or less pauses at once.
        /// </summary>
        private void ScheduleConnectionBackoff(int delayUptoSeconds, int backoffMinutes)
        {
            var delaySec = this.random.Next(Math.Max(1, delayUptoSeconds));
            var backoffSec = delaySec + Math.Max(0, backoffMinutes) * 60;
            backoffSec = Math.Max(delaySec + 5, backoffSec);
            lock (lockObj)
            {
                // A new backoff replaces both earlier timers, so only the latest schedule takes
                // effect.
                this.ClearConnectionPauseTimer();
                this.ClearConnectionResumeTimer();

                Logger.Log("[CloudConnector.ScheduleConnectionBackoff] Will pause in {0} seconds, resume in {1} seconds.", delaySec, backoffSec);
                this.connectionPauseTimer = new Timer(this.OnConnectionPauseTimer, null, delaySec * 1000, Timeout.Infinite);
                this.connectionResumeTimer = new Timer(this.OnConnectionResumeTimer, null, backoffSec * 1000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Disposes its own timer and then stops the client. The resume timer stays armed.
        /// </summary>
        private void OnConnectionPauseTimer(object state)
        {
            this.ClearConnectionPauseTimer();
            this.webSocketExchangeClient.Stop();
        }

        /// <summary>
        /// Restarts the client without checking the local state again.
        /// </summary>
        private void OnConnectionResumeTimer(object state)
        {
            this.ClearConnectionResumeTimer();
            this.webSocketExchangeClient.Start();
        }

        private void ClearConnectionPauseTimer()
        {
            // Monitor locks are re-entrant, so this can be called from inside
            // ScheduleConnectionBackoff's lock.
            lock (lockObj)
            {
                this.connectionPauseTimer?.Dispose();
                this.connectionPauseTimer = null;
            }
        }

        private void ClearConnectionResumeTimer()
        {
            lock (lockObj)
            {
                this.connectionResumeTimer?.Dispose();
                this.connectionResumeTimer = null;
            }
        }

        /// <summary>
        /// Reads all four properties at call time. Only IsPrintServer is fixed, and the others come
        /// from settings and the job manager.
        /// </summary>
        private LocalState GetLocalState() => new LocalState(
            securePullPrintEnabled: this.SecurePullPrintEnabled,
            isPrintServer: this.IsPrintServer,
            isJobStorageOnPremiseOnly: this.IsJobStorageOnPremiseOnly,
            hasLocalJobs: this.HasLocalJobs);

        private bool SecurePullPrintEnabled => this.settingsManager.FeatureFlagsProvider.SecurePullPrintEnabled;
        private bool IsPrintServer { get; }
        /// <summary>
        /// When SecureReleaseSettings is null, the lifted comparison gives false, so storage is not
        /// treated as OnPremiseOnly.
        /// </summary>
        private bool IsJobStorageOnPremiseOnly => this.settingsManager.LastKnownGood.SecureReleaseSettings?.JobStorageLocations == JobStorageLocations.OnPremiseOnly;
        /// <summary>
        /// If counting jobs throws, this reports true, which keeps the connection logic from
        /// stopping the client.
        /// </summary>
        private bool HasLocalJobs
        {
            get
            {
                try
                {
                    return this.jobManager.GetLocalStoreJobCount() > 0;
                }
                catch
                {
                    return true; // to be safe
                }
            }
        }
    }

    /// <summary>
    /// Adapts the identity to the client's authorization interface.
    /// </summary>
    internal class RsaAuthorizationProvider : IAuthorizationProvider
    {
        private readonly ISecurePullPrintIdentity sppIdentity;

        public RsaAuthorizationProvider(ISecurePullPrintIdentity sppIdentity)
        {
            this.sppIdentity = sppIdentity;
        }

        /// <summary>
        /// The tag is encoded as UTF-8 before the identity computes the authorization string, and a
        /// null tag is encoded as empty bytes.
        /// </summary>
        public string GetAuthorization(string tag)
        {
            return this.sppIdentity.GetAuthorization(System.Text.Encoding.UTF8.GetBytes(tag ?? ""));
        }
    }
}
