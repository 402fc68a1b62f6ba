// Stand-in for the print cloud: starts CloudStandIn on 127.0.0.1 at the port given on the command line.
using System;
using System.Threading;

namespace SecurePullPrint.Stubs.Cloud
{
    public static class Program
    {
        /// <summary>
        /// CloudStandIn [port] [customerId] — serves until Enter (or end of input, then until killed).
        /// </summary>
        public static int Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8780;
            using (var cloud = new CloudStandIn(port, args.Length > 1 && args[1] != "" ? args[1] : null))
            {
                // The customer this process serves allows direct release of the jobs its machines keep (failover).
                cloud.Cloud.Settings.SecureReleaseSettings.SecurePrintFailoverAllowed = true;
                // A third argument, email or openid (after a customerId, "" for any), makes its users sign in by e-mail
                // and PIN, or on the identity server's login page, instead of by their directory account.
                cloud.Cloud.Settings.SecureReleaseSettings.EmailAuthenticationEnabled = args.Length > 2 && args[2] == "email";
                if (args.Length > 2 && args[2] == "openid")
                    cloud.Cloud.Settings.SecureReleaseSettings.AuthenticationProvider = ElteLix.SecurePullPrint.Core.AuthenticationProvider.OpenIdCustom;
                cloud.Start();
                Console.WriteLine("PublicApis PrintScoutSrApi = " + cloud.ApiUri);
                Console.WriteLine("Cloud health              = " + cloud.HealthUri);
                Console.WriteLine("PublicApis identity-sts   = " + cloud.IdentityUri);
                using var connector = new CloudConnectorEndpoint($"ws://127.0.0.1:{port + 1}/connector");
                connector.Start(); Console.WriteLine("PublicApis CloudConnector = ws://127.0.0.1:" + (port + 1) + "/connector");
                using var beacon = new BeaconStandIn(port);
                beacon.Start(); Console.WriteLine("Beacon ServerUrl          = " + beacon.ServerUri + " (InstallConfig.ini: GET installconfig)");
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            return 0;
        }
    }
}
