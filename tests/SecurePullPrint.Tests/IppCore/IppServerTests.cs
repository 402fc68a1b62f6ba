/*
 * Runs an in-process IppServer on a loopback port and exercises it from IppClient and from the
 * external ipptool program. The test class is also the printer's job releaser and job data storage
 * factory, so a released job's document bytes end up in the released field for the tests to
 * inspect. xUnit creates a new instance for each test, so every test gets its own server, started
 * in the constructor and stopped in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElteLix.IppCore;
using ElteLix.IppCore.Client;
using ElteLix.IppCore.Server;
using Xunit;

namespace SecurePullPrint.Tests.IppCore
{
    public class IppServerTests : IJobReleaser, IJobDataStorageFactory, IDisposable
    {
        readonly IppServer server;
        readonly string printerUri;
        /// <summary>
        /// Stays null until the printer releases a job; the bad-request test relies on it still
        /// being null.
        /// </summary>
        byte[] released;

        public IppServerTests()
        {
            // Binding to port 0 lets the OS choose a free port. The port is read back and the
            // listener stopped so that the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            server = new IppServer("Test Printer", "ipp://127.0.0.1:" + port + "/ipp/print/");
            server.Printer.JobReleaser = this;
            server.Printer.JobDataStorageFactory = this;
            server.Start();
            // The printer path appends TestPrinter to the server's /ipp/print/ prefix.
            printerUri = "ipp://127.0.0.1:" + port + "/ipp/print/TestPrinter";
        }

        /// <summary>
        /// Called by the server on release; it copies the job's stored document out so tests can
        /// compare its text.
        /// </summary>
        void IJobReleaser.ReleaseJob(IppJobObject job) => released = job.JobInfo.JobDataStorage.GetBytes();
        /// <summary>
        /// Every job gets fresh in-memory storage that starts empty.
        /// </summary>
        IJobDataStorage IJobDataStorageFactory.Create() => new MemoryJobDataStorage(null);
        public void Dispose() => server.Stop();

        /// <summary>
        /// Puts printer-uri first, then any extra operation attributes in the order given; the
        /// charset and language attributes are left to encoding.
        /// </summary>
        IppMessage Request(IppOperation op, string uri, params IppAttribute[] more)
        {
            var request = new IppMessage(op);
            request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", uri));
            request.OperationAttributes.AddRange(more);
            return request;
        }

        [Fact]
        public void AnswersGetPrinterAttributes()
        {
            var reply = IppClient.Send(printerUri, Request(IppOperation.GetPrinterAttributes, printerUri,
                new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", new[] { "printer-name", "printer-state", "no-such-attribute" })));

            // One unknown name in requested-attributes changes the status to the
            // ignored-or-substituted success code. The unknown name comes back in the unsupported
            // group while the known attributes are still answered.
            Assert.Equal(IppStatusCode.StatusOkIgnoredOrSubstituedAttributes, reply.StatusCode);
            Assert.Equal("Test Printer", reply.GetPrinterAttr("printer-name").GetValue<string>());
            Assert.Equal(PrinterState.Idle, reply.GetPrinterAttr("printer-state").GetValue<PrinterState>());
            Assert.Equal("no-such-attribute", Assert.Single(reply.UnsupportedAttributes).Name);
        }

        [Fact]
        public void AcceptsPrintJobFromIpptool()
        {
            var dir = Directory.CreateTempSubdirectory("ippcore").FullName;
            File.WriteAllText(Path.Combine(dir, "job.txt"), "hello from ipptool");
            // ipptool replaces $uri with the printer URI given on the command line and $filename
            // with the -f file. The script therefore sends job.txt as a Print-Job and requires a
            // job-id and job-state in the reply.
            File.WriteAllText(Path.Combine(dir, "print.test"), @"{
  NAME ""Print-Job""
  OPERATION Print-Job
  GROUP operation-attributes-tag
  ATTR charset attributes-charset utf-8
  ATTR naturalLanguage attributes-natural-language en
  ATTR uri printer-uri $uri
  ATTR name requesting-user-name tester
  ATTR mimeMediaType document-format application/octet-stream
  FILE $filename
  STATUS successful-ok
  EXPECT job-id
  EXPECT job-state
}");
            // -T 20 limits each wait to 20 seconds. The working directory lets the relative names
            // job.txt and print.test resolve inside the temporary folder.
            var ipptool = Process.Start(new ProcessStartInfo("ipptool", "-T 20 -t -f job.txt " + printerUri + " print.test") { WorkingDirectory = dir, RedirectStandardOutput = true });
            var output = ipptool.StandardOutput.ReadToEnd();
            ipptool.WaitForExit();

            // Exit code 0 means every expectation in the script held; otherwise ipptool's output
            // becomes the assertion message.
            Assert.True(ipptool.ExitCode == 0, output);
            Assert.Equal("hello from ipptool", Encoding.ASCII.GetString(released));
            // After a successful Print-Job the printer holds exactly one job, and it is already
            // Completed.
            Assert.Equal(JobState.Completed, Assert.Single(server.Printer.Jobs).JobState);
        }

        [Fact]
        public void PrintJobWithoutUserIsBadRequest()
        {
            // No requesting-user-name is added, so the server must answer client-error-bad-request
            // and never call the releaser.
            var request = Request(IppOperation.PrintJob, printerUri);
            request.JobDataStorage = new MemoryJobDataStorage(Encoding.ASCII.GetBytes("x"));

            Assert.Equal(IppStatusCode.ClientErrorBadRequest, IppClient.Send(printerUri, request).StatusCode);
            Assert.Null(released);
        }

        [Fact]
        public void FactoryPrinterServesItsPath()
        {
            var direct = printerUri.Replace("TestPrinter", "SecureDirect/q1");
            // The factory maps a request path to a printer; only SecureDirect/q1 yields one here,
            // and every other path gets null.
            server.SetPrinterFactory(path => path == "SecureDirect/q1" ? new IppPrinterObject("Direct Queue", server.UriPrefix, null, path) : null);

            var reply = IppClient.Send(direct, Request(IppOperation.GetPrinterAttributes, direct,
                new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", new[] { "printer-name", "printer-uri-supported" })));

            Assert.Equal("Direct Queue", reply.GetPrinterAttr("printer-name").GetValue<string>());
            // printer-uri-supported must equal the full direct URI, which is the server prefix
            // plus the path passed to the factory.
            Assert.Equal(new Uri(direct), reply.GetPrinterAttr("printer-uri-supported").GetValue<Uri>());
        }
    }
}
