/*
 * Runs the built macOS spooler service as its own process and checks its version option, its web
 * API and socket behaviour on a machine installed as the README describes, its creation of the
 * secure CUPS queue, its exit on SIGTERM, and the -removequeues option. The machine set-up,
 * process start and clean-up come from Machine's helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;
using static SecurePullPrint.Tests.Program.Machine;

namespace SecurePullPrint.Tests.Program
{
    /// <summary>
    /// Runs the built SpoolerServiceMac as its own process on a machine set up as README describes:
    /// the stand-in cloud, the installer script, JobSender -fetchSettings, then the service.
    /// </summary>
    [Collection("Service")]
    public class ProgramTests
    {
        [Fact]
        public void VersionOptionPrintsTheProgramsVersion()
        {
            var output = Run("dotnet", $"\"{ProgramDll}\" --version").Trim();

            // The printed text must equal the file version stored in the DLL.
            Assert.Equal(FileVersionInfo.GetVersionInfo(ProgramDll).FileVersion, output);
        }

        [Fact]
        public void ServiceOnAnInstalledMachineServesItsEndpointsMakesTheQueueAndStopsOnSigterm()
        {
            using var cloud = StartCloud(out var cloudPort);
            // Left null so the finally block can still stop the cloud when installation fails
            // before the service starts.
            Process service = null;
            try
            {
                using var http = InstallAndStartService(cloudPort, out service);
                // The queue shows up a while after start-up, so lpstat is polled until it lists
                // it; the pattern then checks its paagent device URI.
                Assert.Matches(@"device for EvritroSecurePrinter: paagent://SecureDeliveryPort\s", WaitFor(() => Run("lpstat", "-v"), v => v.Contains("EvritroSecurePrinter")));

                // The ticket the socket server hands the caller opens the caller's routes of the web API.
                var ticket = Ticket();
                // The route uses the short host name, the part before the first dot, and the
                // current user.
                var route = $"Notifications/{Environment.MachineName.Split('.')[0]}/{Environment.UserName}?maximum=5";
                // Without a ticket the route is refused.
                Assert.Equal(HttpStatusCode.Unauthorized, http.GetAsync(route).Result.StatusCode);
                var request = new HttpRequestMessage(HttpMethod.Get, route);
                // The raw ticket is the whole header value; TryAddWithoutValidation accepts it
                // although it has no scheme.
                request.Headers.TryAddWithoutValidation("Authorization", ticket);
                Assert.Equal(HttpStatusCode.OK, http.SendAsync(request).Result.StatusCode);

                // A real SIGTERM is sent; the service must exit within 30 seconds and remove its
                // Unix socket file.
                Run("kill", $"-TERM {service.Id}");
                Assert.True(service.WaitForExit(30000));
                Assert.False(File.Exists(Socket));
            }
            finally
            {
                Stop(service, cloud);
            }
        }

        [Fact]
        public void RemoveQueuesRemovesTheSecureAndDirectPrintQueuesOnly()
        {
            Run("bash", "stubs/installer/install.sh");
            // A secure queue and a direct queue whose device URI carries a tagFile query are
            // created for the program to find.
            Run("lpadmin", "-p EvritroSecurePrinter -E -v paagent://SecureDeliveryPort");
            Run("lpadmin", "-p DirectQueue -E -v paagent://SecureDeliveryPort/?tagFile=00000000-0000-0000-0000-000000000001.tag");

            using (var program = Start(ProgramDll, "-removequeues"))
                Assert.True(program.WaitForExit(60000));

            var queues = Run("lpstat", "-v");
            Assert.DoesNotContain("EvritroSecurePrinter", queues);
            Assert.DoesNotContain("DirectQueue", queues);
            // A queue that does not use the paagent device is left in place.
            Assert.Contains("TestPrinter", queues);
        }
    }
}
