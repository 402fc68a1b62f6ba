using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent;
using Xunit;
using JobSenderProgram = SecurePullPrint.Tests.JobSender.JobSenderFixture;

namespace SecurePullPrint.Tests.Program
{
    /// <summary>
    /// Runs the built SpoolerServiceMac as its own process on a machine set up as README describes:
    /// the stand-in cloud, the installer script, JobSender -fetchSettings, then the service.
    /// </summary>
    [Collection("Service")]
    public class ProgramTests
    {
        const string Socket = "/tmp/MacSpoolerService/server.socket";
        static readonly string Bin = AppContext.BaseDirectory;
        static readonly string ProgramDll = typeof(global::SecurePullPrint.Service.Mac.MainClass).Assembly.Location;
        static readonly string Root = FindRoot(Bin);

        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "SecurePullPrint.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        static string Run(string exe, string args)
        {
            var start = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = Root };
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            Assert.True(process.WaitForExit(60000), exe + " " + args);
            return output;
        }

        // Not a terminal: the service runs until SIGTERM, the stand-in until killed.
        static Process Start(string dll, string args = "") => Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        });

        static T WaitFor<T>(Func<T> probe, Func<T, bool> done, int seconds = 90)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            T value;
            while (!done(value = probe()) && DateTime.UtcNow < deadline)
                Thread.Sleep(500);
            return value;
        }

        static bool Free(int port)
        {
            try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; } catch (SocketException) { return false; }
        }

        [Fact]
        public void VersionOptionPrintsTheProgramsVersion()
        {
            var output = Run("dotnet", $"\"{ProgramDll}\" --version").Trim();

            Assert.Equal(FileVersionInfo.GetVersionInfo(ProgramDll).FileVersion, output);
        }

        [Fact]
        public void ServiceOnAnInstalledMachineServesItsEndpointsMakesTheQueueAndStopsOnSigterm()
        {
            // The stand-in cloud on a free port (its connector takes the next one).
            int cloudPort;
            do
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                cloudPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            } while (!Free(cloudPort + 1));
            using var cloud = Start(Path.Combine(Bin, "CloudStandIn.dll"), cloudPort.ToString());
            Process service = null;
            try
            {
                Assert.Contains("Beacon ServerUrl", WaitFor(() => cloud.StandardOutput.ReadLine() ?? "", l => l.StartsWith("Beacon")));

                // A fresh install: not yet enrolled, no secure queue, no published port.
                File.Delete(Path.Combine(KeyValueStorage.ApplicationDataPath, "Registration", "CustomerKey.bin"));
                Run("lpadmin", "-x EvritroSecurePrinter");
                new KeyValueStorage().WriteString(StorageType.Main, "ListeningPortForClients", "");
                Run("bash", $"stubs/installer/install.sh http://127.0.0.1:{cloudPort}");
                Assert.Equal(0, JobSenderProgram.Run("-fetchSettings").ExitCode);

                service = Start(ProgramDll);
                var port = WaitFor(() => new KeyValueStorage().ReadString(StorageType.Main, "ListeningPortForClients"), p => !string.IsNullOrEmpty(p));
                using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/SecurePrintService/") };
                Assert.True(WaitFor(() => { try { return http.GetAsync("Ping").Result.IsSuccessStatusCode; } catch { return false; } }, ok => ok));
                Assert.Matches(@"device for EvritroSecurePrinter: paagent://SecureDeliveryPort\s", WaitFor(() => Run("lpstat", "-v"), v => v.Contains("EvritroSecurePrinter")));

                // The ticket the socket server hands the caller opens the caller's routes of the web API.
                string ticket;
                using (var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP))
                {
                    client.Connect(new UnixDomainSocketEndPoint(Socket));
                    client.Send(Encoding.UTF8.GetBytes("GetSessionTicket:\n"));
                    ticket = new StreamReader(new NetworkStream(client)).ReadLine();
                }
                var route = $"Notifications/{Environment.MachineName.Split('.')[0]}/{Environment.UserName}?maximum=5";
                Assert.Equal(HttpStatusCode.Unauthorized, http.GetAsync(route).Result.StatusCode);
                var request = new HttpRequestMessage(HttpMethod.Get, route);
                request.Headers.TryAddWithoutValidation("Authorization", ticket);
                Assert.Equal(HttpStatusCode.OK, http.SendAsync(request).Result.StatusCode);

                Run("kill", $"-TERM {service.Id}");
                Assert.True(service.WaitForExit(30000));
                Assert.False(File.Exists(Socket));
            }
            finally
            {
                if (service != null && !service.HasExited)
                    service.Kill();
                service?.Dispose();
                cloud.Kill();
            }
        }

        [Fact]
        public void RemoveQueuesRemovesTheSecureAndDirectPrintQueuesOnly()
        {
            Run("bash", "stubs/installer/install.sh");
            Run("lpadmin", "-p EvritroSecurePrinter -E -v paagent://SecureDeliveryPort");
            Run("lpadmin", "-p DirectQueue -E -v paagent://SecureDeliveryPort/?tagFile=00000000-0000-0000-0000-000000000001.tag");

            using (var program = Start(ProgramDll, "-removequeues"))
                Assert.True(program.WaitForExit(60000));

            var queues = Run("lpstat", "-v");
            Assert.DoesNotContain("EvritroSecurePrinter", queues);
            Assert.DoesNotContain("DirectQueue", queues);
            Assert.Contains("TestPrinter", queues);
        }
    }
}
