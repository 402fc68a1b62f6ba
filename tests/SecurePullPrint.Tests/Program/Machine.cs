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
    /// The machine set up as README describes, for tests that run the programs as their own processes:
    /// the stand-in cloud, the installer script, JobSender -fetchSettings, then the service.
    /// </summary>
    public static class Machine
    {
        public const string Socket = "/tmp/MacSpoolerService/server.socket";
        public static readonly string Bin = AppContext.BaseDirectory;
        public static readonly string ProgramDll = typeof(global::SecurePullPrint.Service.Mac.MainClass).Assembly.Location;
        public static readonly string Root = FindRoot(Bin);

        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "SecurePullPrint.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        public static string Run(string exe, string args)
        {
            var start = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = Root };
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            Assert.True(process.WaitForExit(60000), exe + " " + args);
            return output;
        }

        // Not a terminal: the service runs until SIGTERM, the stand-in until killed.
        public static Process Start(string dll, string args = "") => Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        });

        public static T WaitFor<T>(Func<T> probe, Func<T, bool> done, int seconds = 90)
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

        /// <summary>
        /// The stand-in cloud on a free port (its connector takes the next one), once it serves.
        /// </summary>
        public static Process StartCloud(out int cloudPort)
        {
            do
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                cloudPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            } while (!Free(cloudPort + 1));
            var cloud = Start(Path.Combine(Bin, "CloudStandIn.dll"), cloudPort.ToString());
            Assert.Contains("Beacon ServerUrl", WaitFor(() => cloud.StandardOutput.ReadLine() ?? "", l => l.StartsWith("Beacon")));
            return cloud;
        }

        /// <summary>
        /// A fresh install enrolled with the cloud (no secure queue, no published port yet), then the
        /// service started; returns its web API once it answers.
        /// </summary>
        public static HttpClient InstallAndStartService(int cloudPort, out Process service)
        {
            var customerKey = Path.Combine(KeyValueStorage.ApplicationDataPath, "Registration", "CustomerKey.bin");
            if (File.Exists(customerKey)) File.Delete(customerKey);
            Run("lpadmin", "-x EvritroSecurePrinter");
            new KeyValueStorage().WriteString(StorageType.Main, "ListeningPortForClients", "");
            Run("bash", $"stubs/installer/install.sh http://127.0.0.1:{cloudPort}");
            Assert.Equal(0, JobSenderProgram.Run("-fetchSettings").ExitCode);

            service = Start(ProgramDll);
            var port = WaitFor(() => new KeyValueStorage().ReadString(StorageType.Main, "ListeningPortForClients"), p => !string.IsNullOrEmpty(p));
            var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/SecurePrintService/") };
            Assert.True(WaitFor(() => { try { return http.GetAsync("Ping").Result.IsSuccessStatusCode; } catch { return false; } }, ok => ok));
            return http;
        }

        /// <summary>
        /// The ticket the socket server hands the caller: it opens the caller's routes of the web API.
        /// </summary>
        public static string Ticket()
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            client.Connect(new UnixDomainSocketEndPoint(Socket));
            client.Send(Encoding.UTF8.GetBytes("GetSessionTicket:\n"));
            return new StreamReader(new NetworkStream(client)).ReadLine();
        }

        public static void Stop(Process service, Process cloud)
        {
            if (service != null && !service.HasExited)
                service.Kill();
            service?.Dispose();
            if (!cloud.HasExited)
                cloud.Kill();
        }
    }
}
