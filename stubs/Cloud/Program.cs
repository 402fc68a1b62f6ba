// Stand-in for the cloud servers the programs talk to: on 127.0.0.1 at the port given on the command line
// it starts the print cloud (CloudStandIn: REST API, cloud health, identity token endpoint) and the Beacon
// server (BeaconStandIn, with the drivers portal's tokens), and at the next port the cloud connector's
// JSON-RPC peer (CloudConnectorEndpoint).
using System;
using System.Threading;

namespace SecurePullPrint.Stubs.Cloud
{
    public static class Program
    {
        /// <summary>
        /// CloudStandIn [port] [customerId] [email|openid] — serves until an empty line (or end of input, then until killed).
        /// </summary>
        public static int Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8780;
            using (var cloud = new CloudStandIn(port, args.Length > 1 && args[1] != "" ? args[1] : null))
            {
                // The customer this process serves allows direct release of the jobs its machines keep (failover),
                // and its users to delegate their jobs to others.
                cloud.Cloud.Settings.SecureReleaseSettings.SecurePrintFailoverAllowed = true;
                cloud.Cloud.Settings.SecureReleaseSettings.DelegatePrintEnabled = true;
                // A third argument, email or openid (after a customerId, "" for any), makes its users sign in by e-mail
                // and PIN, or on the identity server's login page, instead of by their directory account.
                cloud.Cloud.Settings.SecureReleaseSettings.EmailAuthenticationEnabled = args.Length > 2 && args[2] == "email";
                if (args.Length > 2 && args[2] == "openid")
                    cloud.Cloud.Settings.SecureReleaseSettings.AuthenticationProvider = ElteLix.SecurePullPrint.Core.AuthenticationProvider.OpenIdCustom;
                cloud.Start();
                Console.WriteLine("PublicApis PrintScoutSrApi = " + cloud.ApiUri);
                Console.WriteLine("Cloud health              = " + cloud.HealthUri);
                Console.WriteLine("PublicApis identity-sts   = " + cloud.IdentityUri.ToString().TrimEnd('/'));
                using var connector = new CloudConnectorEndpoint($"ws://127.0.0.1:{port + 1}/connector");
                connector.Start(); Console.WriteLine("PublicApis CloudConnector = ws://127.0.0.1:" + (port + 1) + "/connector");
                using var beacon = new BeaconStandIn(port, cloud.Cloud);
                beacon.Start(); Console.WriteLine("Beacon ServerUrl          = " + beacon.ServerUri + " (InstallConfig.ini: GET installconfig)");
                // Each line typed is one JSON-RPC call to each logged-in service: its method, then its
                // JSON parameters (e.g. Ping ["hi"]); the answer or the error is printed.
                string line;
                while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                {
                    var call = line.Split(' ', 2);
                    if (connector.Clients.Length == 0)
                        Console.WriteLine("No service is logged in to the connector.");
                    foreach (var client in connector.Clients)
                    {
                        try
                        {
                            var parameters = Newtonsoft.Json.Linq.JArray.Parse(call.Length > 1 ? call[1] : "[]");
                            Console.WriteLine(client + ": " + connector.Call(client, call[0], parameters.ToObject<object[]>()));
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(client + ": " + e.Message);
                        }
                    }
                }
                if (line == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            return 0;
        }
    }
}
