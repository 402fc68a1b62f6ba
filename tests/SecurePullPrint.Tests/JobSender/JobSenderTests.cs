using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using Newtonsoft.Json;
using SecurePullPrint.Stubs.Cloud;
using Xunit;
using ServiceSecurity = ElteLix.SecurePullPrint.Service.SecurityUtil;

namespace SecurePullPrint.Tests.JobSender
{
    /// <summary>
    /// The Beacon stand-in, and the machine's store set up as the installer leaves it: ServerUrl and
    /// InstallConfig.ini with a customer key the stand-in issued. The agent enrols on its first run.
    /// </summary>
    public sealed class JobSenderFixture : IDisposable
    {
        /// <summary>
        /// The folder where the tests look for Settings.cache, settings.xml, the customer key and
        /// the saved job uploads.
        /// </summary>
        public static readonly string AppData = KeyValueStorage.ApplicationDataPath;

        public JobSenderFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Beacon = new BeaconStandIn(port);
            Beacon.Settings.SecurePullPrint = new FeatureSwitch { Enabled = true };
            // A fresh community on each run lets the cache check tell settings fetched now apart
            // from a cache left by an earlier run.
            Beacon.Settings.SNMP.Communities = new[] { "community-" + Guid.NewGuid().ToString("N") };
            Beacon.Start();
            // Assigned only when no factory is set yet, so one already registered elsewhere in the
            // test process is kept.
            LocalConfigImpl.KeyValueStorageFactory ??= () => new KeyValueStorage();
            // Unprotect and MachineEncrypt in the tests below use this password, so the test reads
            // and writes what the agent reads and writes.
            ServiceSecurity.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreatePrintScoutMachinePassword;
            var cache = Path.Combine(AppData, "SettingsCache", "Settings.cache");
            if (File.Exists(cache)) File.Delete(cache);
            InstallConfig = Beacon.IssueInstallConfig();
            Install(InstallConfig);
        }

        public BeaconStandIn Beacon { get; }

        public string InstallConfig { get; }

        /// <summary>
        /// Takes the first line that starts with "CustomerId=", drops those 11 characters and
        /// trims, so "CustomerId=abc\r" gives "abc"; First throws if the issued config has no such
        /// line.
        /// </summary>
        public string CustomerId => InstallConfig.Split('\n').First(l => l.StartsWith("CustomerId=")).Substring(11).Trim();

        /// <summary>
        /// As the installer: ServerUrl in the store, InstallConfig.ini in Deployment, no enrolment yet.
        /// </summary>
        public void Install(string installConfig)
        {
            var deployment = Path.Combine(KeyValueStorage.BaseInstallPath, "PrintScout", "Deployment");
            Directory.CreateDirectory(deployment);
            File.WriteAllText(Path.Combine(deployment, "InstallConfig.ini"), installConfig);
            new KeyValueStorage().WriteString(StorageType.Main, "ServerUrl", Beacon.ServerUri.ToString());
            var customerKey = Path.Combine(AppData, "Registration", "CustomerKey.bin");
            // Removing the stored customer key leaves the machine unenrolled, so the next
            // JobSender run enrols again with whatever customer the ini names.
            if (File.Exists(customerKey)) File.Delete(customerKey);
        }

        /// <summary>
        /// Returns the exit code and standard output only; standard error is read and thrown away.
        /// </summary>
        public static (int ExitCode, string Output) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // ArgumentList passes the DLL path and each argument as a separate argument, so paths
            // with spaces need no quoting.
            psi.ArgumentList.Add(FindJobSender());
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using (var process = Process.Start(psi))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                // Both pipes are drained at the same time so a child that writes a lot to either
                // one cannot block while the test waits for it to exit.
                process.StandardError.ReadToEndAsync();
                // A run that takes longer than 60 seconds fails the test here instead of hanging
                // it.
                Assert.True(process.WaitForExit(60000), "JobSender did not exit");
                return (process.ExitCode, output.Result);
            }
        }

        private static string FindJobSender()
        {
            // Searches every build output folder under the agent project and takes the
            // JobSender.dll written most recently; First throws if none has been built.
            return new DirectoryInfo(Path.Combine(SecurePullPrint.Tests.Program.Machine.Root, "003_ElteLixPrintAgent", "bin")).GetFiles("JobSender.dll", SearchOption.AllDirectories)
                .OrderByDescending(f => f.LastWriteTimeUtc).First().FullName;
        }

        public void Dispose() => Beacon.Dispose();
    }

    /// <summary>
    /// Tests in the "Service" collection run one after another, since they share the machine's
    /// store, files and CUPS queues.
    /// </summary>
    [Collection("Service")]
    public class JobSenderTests : IClassFixture<JobSenderFixture>
    {
        private readonly JobSenderFixture _f;

        public JobSenderTests(JobSenderFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// A request for help, an unknown extra option and a job file option with no name each end
        /// with the usage text and exit code 1.
        /// </summary>
        [Theory]
        [InlineData("-help")]
        [InlineData("-sendHealthReport", "-bogus")]
        [InlineData("-jobXmlFile:")]
        public void Usage_IsShownWithExitCode1(params string[] args)
        {
            var (code, output) = JobSenderFixture.Run(args);

            Assert.Equal(1, code);
            Assert.Contains("-printerXmlFile:<filename>", output);
        }

        [Fact]
        public void UnregisteredAgent_ExitsWith2()
        {
            // A customer the server never issued: the enrolment is refused.
            _f.Install(_f.InstallConfig.Replace(_f.CustomerId, Guid.NewGuid().ToString()));
            var reports = _f.Beacon.Agents.Count;
            try
            {
                // Exit code 2 is the one JobSender returns when enrolment is refused.
                Assert.Equal(2, JobSenderFixture.Run("-sendHealthReport").ExitCode);
                Assert.Equal(reports, _f.Beacon.Agents.Count);
            }
            finally
            {
                _f.Install(_f.InstallConfig);
            }
        }

        [Fact]
        public void FetchSettings_WritesTheCacheAndSettingsXml()
        {
            Assert.Equal(0, JobSenderFixture.Run("-fetchSettings").ExitCode);

            // The customer is recorded as registered, so this run enrolled before it fetched
            // settings.
            Assert.Contains(_f.CustomerId, _f.Beacon.Registered);
            // The cache holds protected bytes; they go to Unprotect as base64 and come back as the
            // settings JSON.
            var cached = JsonConvert.DeserializeObject<Settings>(ServiceSecurity.Unprotect(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(JobSenderFixture.AppData, "SettingsCache", "Settings.cache")))));
            Assert.Equal(_f.Beacon.Settings.SNMP.Communities, cached.SNMP.Communities);
            var xml = System.Xml.Linq.XElement.Load(Path.Combine(JobSenderFixture.AppData, "settings.xml"));
            // Checks the exact child elements of settings.xml and their order, not only that they
            // are present.
            Assert.Equal(new[] { "PrinterSettings", "CatalogSettings", "InformationProtection" }, xml.Elements().Select(e => e.Name.LocalName));
        }

        [Fact]
        public void HealthReportAndUninstalledStatus_AreReported()
        {
            Assert.Equal(0, JobSenderFixture.Run("-sendHealthReport").ExitCode);
            var agent = _f.Beacon.Agents.Last();
            Assert.Equal(_f.CustomerId, agent.Customer);
            Assert.Equal("OK", agent.Status);
            Assert.Contains(agent.Components, c => c.Name == "Keys");

            // With both options in one run the report carries the status "Uninstalled" instead of
            // "OK".
            Assert.Equal(0, JobSenderFixture.Run("-sendUninstalledStatus", "-sendHealthReport").ExitCode);
            Assert.Equal("Uninstalled", _f.Beacon.Agents.Last().Status);
        }

        [Fact]
        public void JobXml_IsPostedToTheBeacon()
        {
            var jobXml = WriteTemp("<Job><DocumentName>Report.pdf</DocumentName><UserName>alice</UserName><Domain>CORP</Domain><Pages>3</Pages></Job>");
            // The printer port is an IPP URL; the test expects its host to end up as the posted
            // job's printer IP address.
            var printerXml = WriteTemp("<Printer><Name>TestPrinter</Name><Port>ipp://127.0.0.1:631/printers/TestPrinter</Port></Printer>");

            Assert.Equal(0, JobSenderFixture.Run("-jobXmlFile:" + jobXml, "-printerXmlFile:" + printerXml).ExitCode);
            var job = _f.Beacon.Jobs.Last();
            Assert.Equal("Report.pdf", job.DocumentName);
            Assert.Equal("alice", job.User.Name);
            Assert.Equal("127.0.0.1", job.Printer.Destination.Network.IPAddress);
        }

        [Fact]
        public void SavedJobs_OneThatCannotBeProcessedIsKept()
        {
            // The folder where the service's job reporter leaves released jobs for JobSender to
            // upload.
            var folder = Path.Combine(JobSenderFixture.AppData, "SpoolerService", "JobUpload");
            var id = Guid.NewGuid();
            var saved = WriteJobUpload(folder, id, new { Identifier = id, DocumentName = "Saved.pdf", User = new { Name = "bob", Domain = "CORP" } });
            // Without a user there is nothing to resolve the information protection for.
            var kept = WriteJobUpload(folder, Guid.NewGuid(), new { Identifier = Guid.NewGuid(), DocumentName = "NoUser.pdf" });
            try
            {
                Assert.Equal(0, JobSenderFixture.Run("-sendSavedJobs").ExitCode);

                // A saved job that was sent is deleted from the folder.
                Assert.False(File.Exists(saved));
                Assert.True(File.Exists(kept));
            }
            finally
            {
                // Only the kept file needs removing; the sent one is already gone.
                File.Delete(kept);
            }
        }

        /// <summary>
        /// As the service's JobReporter writes a released job.
        /// </summary>
        private static string WriteJobUpload(string folder, Guid id, object jobMetaData)
        {
            Directory.CreateDirectory(folder);
            // The file is named by the id argument, which need not match the Identifier inside the
            // metadata, as the kept job shows.
            var file = Path.Combine(folder, id.ToString());
            var dict = new Dictionary<string, object>
            {
                { "PrinterAddress", "127.0.0.1" }, { "IsReprint", false }, { "TransactionType", "SecureReleased" },
                { "ReleaseTime", DateTime.UtcNow.ToString("o") }, { "DataPrivacyRegion", null }, { "JobMetaData", JsonConvert.SerializeObject(jobMetaData) },
            };
            using (var fs = new FileStream(file, FileMode.Create))
            {
                // MachineEncrypt wraps the file stream; the JSON is written through the encrypting
                // stream that the callback gets.
                ServiceSecurity.MachineEncrypt(fs, secure => { using (var w = new StreamWriter(secure)) w.Write(JsonConvert.SerializeObject(dict)); });
            }
            return file;
        }

        private static string WriteTemp(string text)
        {
            // Each call makes a new temp file holding the text and returns its path.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }
    }
}
