using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static SecurePullPrint.Tests.Program.Machine;
using JobSenderProgram = SecurePullPrint.Tests.JobSender.JobSenderFixture;

namespace SecurePullPrint.Tests.EndToEnd
{
    /// <summary>
    /// A job printed to the secure queue, as a user prints it with lp, through the running service and
    /// the stand-in cloud to its release on TestPrinter and its report to the Beacon server; and a job
    /// JobSender hands the running service.
    /// </summary>
    [Collection("Service")]
    public class SecurePrintTests
    {
        // A local user of this machine who is not a system user (root's jobs get no user association).
        static readonly string User = "nobody", Domain = Environment.MachineName.Split('.')[0];

        // The ticket the socket server hands the user, asked for by a process running as the user.
        static string UserTicket() => Run("runuser", $"-u {User} -- python3 -c \"import socket;s=socket.socket(socket.AF_UNIX);s.connect('{Socket}');s.sendall(b'GetSessionTicket:\\n');print(s.makefile().readline().strip())\"").Trim();

        /// <summary>
        /// A small PCL job with PJL around it, unique to this run; printed with lp as the user does, and
        /// handed on by the queue's backend.
        /// </summary>
        static byte[] Print(string name)
        {
            var data = Encoding.Latin1.GetBytes($"\x1B%-12345X@PJL ENTER LANGUAGE=PCL\r\n\x1B" + $"E{Guid.NewGuid()}\f\x1B" + "E\x1B%-12345X");
            var file = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(file, data);
            var job = Regex.Match(Run("lp", $"-d EvritroSecurePrinter -U {User} \"{file}\""), @"EvritroSecurePrinter-\d+").Value;
            Assert.Contains(job + " ", WaitFor(() => Run("lpstat", "-W completed -o EvritroSecurePrinter"), done => done.Contains(job + " "), 30));
            return data;
        }

        static string Call(HttpClient http, HttpMethod method, string route, string body = null)
        {
            var request = new HttpRequestMessage(method, route);
            request.Headers.TryAddWithoutValidation("Authorization", UserTicket());
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = http.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, $"{route}: {(int)response.StatusCode} {text}");
            return text;
        }

        [Fact]
        public void PrintedJobIsStoredInTheCloudListedAndReleasedToThePrinter()
        {
            using var cloud = StartCloud(out var cloudPort);
            Process service = null;
            try
            {
                using var http = InstallAndStartService(cloudPort, out service);
                WaitFor(() => Run("lpstat", "-v"), v => v.Contains("EvritroSecurePrinter"));
                var data = Print("Quarterly.pcl");

                var listed = WaitFor(() => JArray.Parse(Call(http, HttpMethod.Get, $"Jobs/{Domain}/{User}")), jobs => jobs.Count > 0);
                Assert.Equal("Quarterly.pcl", (string)Assert.Single(listed)["DocumentName"]);
                var id = (string)listed[0]["Identifier"];

                var done = Run("lpstat", "-W completed -o TestPrinter");
                Call(http, HttpMethod.Post, $"Users/{Domain}/{User}/DirectReleaseJobs",
                    JsonConvert.SerializeObject(new { JobIdList = new[] { id }, PrinterAddress = "ipp://127.0.0.1:631/printers/TestPrinter" }));
                // TestPrinter's new completed job holds what the user printed.
                var released = WaitFor(() => Regex.Matches(Run("lpstat", "-W completed -o TestPrinter"), @"TestPrinter-(\d+)").Select(m => m.Groups[1].Value)
                    .Except(Regex.Matches(done, @"TestPrinter-(\d+)").Select(m => m.Groups[1].Value)).ToArray(), jobs => jobs.Length > 0);
                Assert.Equal(data, File.ReadAllBytes($"/var/spool/cups/d{int.Parse(Assert.Single(released)):D5}-001"));

                // The service runs JobSender -sendSavedJobs after the reported release: the report goes to the Beacon server.
                var beaconJobs = WaitFor(() => JArray.Parse(http.GetStringAsync($"http://127.0.0.1:{cloudPort}/beacon/printagent/jobs").Result),
                    jobs => jobs.Any(j => (Guid)j["Identifier"] == Guid.Parse(id)));
                Assert.False(WaitFor(() => File.Exists(Path.Combine(KeyValueStorage.ApplicationDataPath, "SpoolerService", "JobUpload", id)), exists => !exists, 30));
                var posted = Assert.Single(beaconJobs, j => (Guid)j["Identifier"] == Guid.Parse(id));
                Assert.Equal("Quarterly.pcl", (string)posted["DocumentName"]);
                Assert.Equal(TransactionType.DirectReleaseComplete, posted["Transaction"]["Type"].ToObject<TransactionType>());
                // That report tells the cloud of the direct release: the job is no longer listed.
                Assert.Empty(JArray.Parse(Call(http, HttpMethod.Get, $"Jobs/{Domain}/{User}")));
            }
            finally
            {
                Stop(service, cloud);
            }
        }

        // A line typed into a stand-in's console, and the line it answers with.
        static string Type(Process standIn, string line)
        {
            standIn.StandardInput.WriteLine(line);
            return standIn.StandardOutput.ReadLine();
        }

        static string ReleaseJobs(Process cloud, string jobId, string printerAddress) => Type(cloud, "ReleaseJobs " + JsonConvert.SerializeObject(new[] { new
        {
            JobReleaseId = Guid.NewGuid(),
            Jobs = new[] { new { JobId = jobId, JobPdl = "PCL", FinalFinishing = new { Copies = 2 } } },
            Printer = new { Address = printerAddress },
        } }));

        [Fact]
        public void PrintedJobReleasedByTheCloudPrintsOnTheNetworkPrinterWithTheFinishingChosenThere()
        {
            using var cloud = StartCloud(out var cloudPort);
            var folder = Directory.CreateTempSubdirectory("printer").FullName;
            using var printer = Start(Path.Combine(Bin, "PrinterStandIn.dll"), $"\"{folder}\" http://127.0.0.2:631/ipp/print/");
            Process service = null;
            try
            {
                Assert.StartsWith("Printer", printer.StandardOutput.ReadLine());
                using var http = InstallAndStartService(cloudPort, out service);
                WaitFor(() => Run("lpstat", "-v"), v => v.Contains("EvritroSecurePrinter"));
                var document = Regex.Match(Encoding.Latin1.GetString(Print("Released.pcl")), "[0-9a-f-]{36}").Value;
                var id = (string)WaitFor(() => JArray.Parse(Call(http, HttpMethod.Get, $"Jobs/{Domain}/{User}")), jobs => jobs.Count > 0)[0]["Identifier"];
                // The cloud's calls reach the service once it is logged in to the connector.
                Assert.Contains("Hello from", WaitFor(() => Type(cloud, "Ping [\"hi\"]"), answer => answer.Contains("Hello from")));

                ReleaseJobs(cloud, id, "127.0.0.2");

                // The printer received the job with the copies chosen at the printer written into it.
                var printed = WaitFor(() => Directory.GetFiles(folder).Select(f => Encoding.Latin1.GetString(File.ReadAllBytes(f))).FirstOrDefault() ?? "", text => text.Contains(document));
                Assert.Contains(document, printed);
                Assert.Contains("@PJL SET QTY=2\r\n", printed);

                // A printer that does not answer is refused before any job is handed over.
                Assert.Contains("Target not reachable", ReleaseJobs(cloud, id, "127.0.0.3"));
            }
            finally
            {
                Stop(service, cloud);
                printer.Kill();
            }
        }

        [Fact]
        public void JobFromJobSenderAndOnePrintedWhileTheCloudIsDownAreKeptByTheService()
        {
            using var cloud = StartCloud(out var cloudPort);
            Process service = null;
            try
            {
                using var http = InstallAndStartService(cloudPort, out service);
                WaitFor(() => Run("lpstat", "-v"), v => v.Contains("EvritroSecurePrinter"));
                var count = JsonConvert.DeserializeObject<int>(http.GetStringAsync("JobCount").Result);
                // JobSender on a job XML for the secure queue (a paagent:// port): the service keeps the job's metadata.
                var jobXml = Path.GetTempFileName();
                File.WriteAllText(jobXml, "<Job><DocumentName>Report.pdf</DocumentName><UserName>alice</UserName><Domain>CORP</Domain><Pages>3</Pages></Job>");
                var printerXml = Path.GetTempFileName();
                File.WriteAllText(printerXml, "<Printer><Name>Secure</Name><Port>paagent://SecureDeliveryPort</Port></Printer>");
                Assert.Equal(0, JobSenderProgram.Run("-jobXmlFile:" + jobXml, "-printerXmlFile:" + printerXml).ExitCode);
                Assert.Equal(++count, JsonConvert.DeserializeObject<int>(http.GetStringAsync("JobCount").Result));
                cloud.Kill();
                cloud.WaitForExit();

                Print("Offline.pcl");

                Assert.Equal(count + 1, WaitFor(() => JsonConvert.DeserializeObject<int>(http.GetStringAsync("JobCount").Result), n => n > count, 60));
            }
            finally
            {
                Stop(service, cloud);
            }
        }
    }
}
