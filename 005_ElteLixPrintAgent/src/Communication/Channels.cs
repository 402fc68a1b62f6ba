using System;
using ElteLix.PrintAgent.Logging;
using ElteLix.SecurePullPrint.Service.Communication;
using ServiceIdentity = ElteLix.SecurePullPrint.Service.SecurePullPrintIdentity;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// The agent's channels to its server. The Beacon server is at LocalConfig.Current.ServerUrl;
    /// its channel is made on the same ChannelManager as the service's cloud channels, so
    /// ChannelOperationContext applies to its calls.
    /// </summary>
    public static class Channels
    {
        private static readonly object LockObj = new object();
        private static ChannelManager<IBeaconService> _beaconManager;
        private static string _beaconUrl;

        public static BeaconServiceClient BeaconService
        {
            get
            {
                var serverUrl = LocalConfig.Current.ServerUrl;
                if (string.IsNullOrEmpty(serverUrl))
                {
                    throw new InvalidOperationException("ServerUrl not found");
                }

                lock (LockObj)
                {
                    // A new manager only when the server changed, e.g. after registration.
                    if (_beaconManager == null || _beaconUrl != serverUrl)
                    {
                        Logger.Log("[Channels.BeaconService] Beacon server: {0}", serverUrl);
                        _beaconManager = new ChannelManager<IBeaconService>(new Uri(serverUrl.TrimEnd('/') + "/"), ServiceIdentity.Current, null, !LocalConfig.Current.EnforceCertificateValidation);
                        _beaconUrl = serverUrl;
                    }

                    return new BeaconServiceClient(_beaconManager.GetChannel());
                }
            }
        }
    }
}
