using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ElteLix.IppCore;
using ElteLix.IppCore.Client;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.DeviceDiscovery;
using ElteLix.SecurePullPrint.Service.Driver;
using ElteLix.SecurePullPrint.Service.Ipp;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using Evritro.Mps.PpdParser;
using Evritro.Mps.SecurePullPrint.Interfaces;
using SecurePullPrint.Stubs.Cloud;
using Xunit;
using JM = ElteLix.SecurePullPrint.JobManager.JobManager;
using JobReleaseRequest = ElteLix.SecurePullPrint.JobManager.JobReleaseRequest;

namespace SecurePullPrint.Tests.Queues
{
    /// <summary>
    /// An interface implementation answering each member from Returns (by method name, e.g.
    /// "get_MachineId") or with the default, and recording the calls.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Keyed by method name only, so all overloads share one entry, and a property getter is
        /// keyed as "get_" plus its name.
        /// </summary>
        public readonly Dictionary<string, object> Returns = new Dictionary<string, object>();
        public readonly List<(string Name, object[] Args)> Calls = new List<(string, object[])>();

        /// <summary>
        /// DispatchProxy.Create returns a proxy that derives from Fake&lt;T&gt;, so casting it
        /// through object gives the tables; setup fills them before the proxy is handed out.
        /// </summary>
        public static T Create(Action<Fake<T>> setup = null)
        {
            var proxy = DispatchProxy.Create<T, Fake<T>>();
            setup?.Invoke((Fake<T>)(object)proxy);
            return proxy;
        }

        /// <summary>
        /// The cast fails with InvalidCastException for any object that was not made by Create.
        /// </summary>
        public static Fake<T> Of(T proxy) => (Fake<T>)(object)proxy;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Locked because the code under test may call fakes from background threads while a
            // test reads Calls.
            lock (Calls) Calls.Add((method.Name, args));
            if (Returns.TryGetValue(method.Name, out var value)) return value;
            // Without an entry a value type gets its default (0, false, Guid.Empty), while void
            // and reference types get null.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    [Collection("Service")]
    public class QueuesTests : IDisposable
    {
        const string CupsQueue = "ipp://127.0.0.1:631/printers/TestPrinter";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own store folder.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("queues").FullName;
        /// <summary>
        /// Kept in a field so a test can read the calls the code under test made on it.
        /// </summary>
        readonly IRegistry registry = Fake<IRegistry>.Create();
        readonly JM manager;

        public QueuesTests()
        {
            ServiceLocator.Register(registry, Fake<IServices>.Create(), Fake<IUsers>.Create(), Fake<IPrinters>.Create(),
                Fake<IRenderer>.Create(), Fake<IUserScopeStorage>.Create());
            // The fixed bytes 1 to 32 make up the 32-byte key that both the store and the coder
            // use.
            var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var customer = Guid.NewGuid();
            manager = new JM(new LocalJobStore(folder, null, customer, key), new JobCoder(customer, key, null, null),
                (id, s, user) => throw new IOException("no cloud"), id => throw new IOException("no cloud"), url => throw new NotSupportedException());
        }

        // The job manager may still be writing the store in the background (its failed upload).
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        /// <summary>
        /// Asks the OS for a free loopback port and releases it for the server under test to bind.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The handler is subscribed before act runs, so an event raised during act is not missed;
        /// the test fails after 60 seconds without it.
        /// </summary>
        static TArgs Wait<TArgs>(Action<EventHandler<TArgs>> subscribe, Action act)
        {
            TArgs args = default;
            var done = new ManualResetEventSlim();
            subscribe((s, e) => { args = e; done.Set(); });
            act();
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), typeof(TArgs).Name + " not raised");
            return args;
        }

        static string ReadData(Job job)
        {
            // Latin-1 maps each byte to one character, so the job bytes compare as text unchanged.
            using (var r = new StreamReader(job.JobDataProvider.GetJobDataStream(), Encoding.Latin1))
                return r.ReadToEnd();
        }

        Job BackupJob(string data)
        {
            // A small job whose data is kept in memory, stored through BackupJob so the cloud
            // tests have local jobs to delete and release.
            var job = new Job { Identifier = Guid.NewGuid(), SubmittedTime = DateTime.UtcNow, DocumentName = "doc", User = new User { Name = "alice" },
                JobDataProvider = new InMemoryJobDataProvider(Encoding.Latin1.GetBytes(data)) };
            manager.BackupJob(job);
            return job;
        }

        [Fact]
        public void TcpServer_JobSentInTcpParserPacketsReachesJobManager()
        {
            var port = FreePort();
            var server = new TcpServer(port, new TcpParser(manager));
            server.StartListening();
            try
            {
                // On start the server writes its port to the registry for the port monitor to
                // find.
                Assert.Contains(Fake<IRegistry>.Of(registry).Calls, c => c.Name == "WriteJobTcpPortForPortMonitor" && (int)c.Args[0] == port);
                var id = Guid.NewGuid();
                // The DocStart the port monitor sends: document, printer, owner, submit time.
                var start = new List<byte>();
                var strings = new[] { "Quarterly.pdf", "Secure Printer", "alice (TextEdit)", DateTime.UtcNow.ToString("o") };
                // The header carries the total packed size of all four strings, summed with
                // CalcBytesToPackString before they are appended.
                start.AddRange(TcpParser.BuildPacketHeader(PacketType.DocStartMessage, id, strings.Sum(TcpParser.CalcBytesToPackString)));
                foreach (var s in strings) TcpParser.AppendString(start, s);
                var packets = new[]
                {
                    TcpParser.MakeWritePortPacket(Guid.NewGuid(), new byte[] { 1 }), // unknown job: refused
                    start.ToArray(),
                    TcpParser.MakeWritePortPacket(id, Encoding.Latin1.GetBytes("%!PS first ")),
                    TcpParser.MakeWritePortPacket(id, Encoding.Latin1.GetBytes("second")),
                    TcpParser.MakeDocEndPacket(id, true, ""),
                };

                var added = Wait<JobAddedEventArgs>(h => manager.JobAdded += h, () =>
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        var stream = client.GetStream();
                        var replies = new List<int>();
                        foreach (var packet in packets)
                        {
                            stream.Write(packet);
                            // Each reply is 28 bytes, and its result is the int at offset 24: 0
                            // for the write to the unknown job, then 1 for each packet of the real
                            // job.
                            var reply = new byte[28];
                            stream.ReadExactly(reply);
                            Assert.Equal(PacketType.ReplyMessage, TcpParser.ExtractPacketType(reply));
                            replies.Add(BitConverter.ToInt32(reply, 24));
                        }
                        Assert.Equal(new[] { 0, 1, 1, 1, 1 }, replies);
                    }
                });

                // The owner "alice (TextEdit)" becomes the user "alice".
                Assert.Equal((id, "Quarterly.pdf", "alice"), (added.Job.Identifier, added.Job.DocumentName, added.Job.User.Name));
                // The two write packets are stored in the order sent.
                Assert.Equal("%!PS first second", ReadData(manager.FetchJob(id)));
            }
            finally
            {
                server.StopListening();
            }
        }

        [Fact]
        public void LocalIppServer_PrintJobOnLoopbackReachesJobManager()
        {
            var baseUrl = $"ipp://127.0.0.1:{FreePort()}/ipp/print/";
            var server = new LocalIppServer(new IppJobCollector(manager), Fake<IDirectPrinterDataCache>.Create(), "Secure Printer", null, baseUrl);
            server.Start();
            try
            {
                // The built-in defaults override the printer object's own one-sided default.
                Assert.Equal(SidesKeyword.TwoSidedLongEdge, server.IppServer.Printer.SidesDefault);
                var id = Guid.NewGuid();
                var uri = baseUrl + LocalIppServer.SecurePullPrinter;
                var request = new IppMessage(IppOperation.PrintJob);
                request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", uri));
                request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage, "requesting-user-name", "bob"));
                // The id inside "JobGuid={...}" in the job name becomes the job's identifier.
                request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage, "job-name", "Report JobGuid={" + id + "}"));
                request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.MimeMediaType, "document-format", "application/pdf"));

                var added = Wait<JobAddedEventArgs>(h => manager.JobAdded += h, () =>
                    Assert.Equal(IppStatusCode.StatusOk, IppClient.Send(uri, request, (s, m) => s.Write(Encoding.Latin1.GetBytes("%PDF-1.4 body"))).StatusCode));

                // The document format application/pdf gives the job the PDL "PDF".
                Assert.Equal((id, "bob", "PDF"), (added.Job.Identifier, added.Job.User.Name, added.Job.JobPdl));
                Assert.Equal("%PDF-1.4 body", ReadData(manager.FetchJob(id)));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void PpdBuilder_TrimsIppEverywherePpdToCupsQueueAttributes()
        {
            // Builds the PPD for a direct printer whose IPP URL is the local CUPS queue.
            var ppd = PpdBuilder.Instance.GetPpdFor(new DirectPrinter { IppUrl = CupsQueue });

            // The raw queue reports no color and no finishings but "none".
            Assert.False(ppd.ColorDevice);
            Assert.Equal(new[] { Finishings.None }, PpdBuilder.GetFinishingsSupported(ppd));
            // The untrimmed IPP Everywhere PPD offers more than one finishing, so the single None
            // above comes from the trimming.
            Assert.True(PpdBuilder.GetFinishingsSupported(PpdFile.GetIppeve()).Count() > 1);
        }

        [Fact]
        public void CloudConnector_StandInCloudPingsDeletesAndReleasesOverWebSocket()
        {
            var uri = $"ws://127.0.0.1:{FreePort()}/connector";
            var flags = Fake<IFeatureFlagsProvider>.Create(f => f.Returns["get_SecurePullPrintEnabled"] = true);
            var settings = Fake<ISettingsManager>.Create(f => { f.Returns["get_FeatureFlagsProvider"] = flags; f.Returns["get_LastKnownGood"] = new CustomerSettings(); });
            // The connector's client id is built from these values as customer, "scout-group" and
            // machine, joined by '#'.
            var identity = Fake<ISecurePullPrintIdentity>.Create(f => { f.Returns["get_CustomerId"] = "cust"; f.Returns["get_MachineId"] = "m1"; f.Returns["GetAuthorization"] = "signed"; });
            var site = new ClientSiteService(manager, Fake<INotificationServer>.Create(), Fake<IDeviceManager>.Create(), settings);

            using (var cloud = new CloudConnectorEndpoint(uri))
            {
                cloud.Start();
                var connector = new CloudConnector(uri, false, false, null, settings, manager, site, site, identity);
                connector.Start();
                try
                {
                    Assert.True(cloud.WaitForClient("cust#scout-group#m1", TimeSpan.FromSeconds(20)));
                    // The connector answers a ping with "Hello from" and the machine name.
                    Assert.Equal("Hello from " + Environment.MachineName, cloud.Ping("cust#scout-group#m1", "hi"));

                    var deleted = BackupJob("to delete");
                    var released = BackupJob("to release");
                    cloud.DeleteJob("cust#scout-group#m1", deleted.Identifier);
                    // After the delete only the job to be released is left in the store.
                    Assert.Equal(1, manager.GetLocalStoreJobCount());

                    var request = new JobReleaseRequest(Guid.NewGuid(), new[] { new JobReleaseRequest.Job { JobId = released.Identifier } },
                        new Printer { Address = "127.0.0.1" });
                    var result = Wait<JobReleaseResultEventArgs>(h => manager.JobReleased += h, () => cloud.ReleaseJobs("cust#scout-group#m1", request));
                    Assert.Equal((request.JobReleaseId, released.Identifier), (result.JobReleaseId, result.Job.Identifier));
                }
                finally
                {
                    connector.Stop();
                }
            }
        }
    }
}
