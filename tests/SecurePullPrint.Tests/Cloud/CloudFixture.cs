using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.Communication;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using SecurePullPrint.Stubs.Cloud;

namespace SecurePullPrint.Tests.Cloud
{
    /// <summary>
    /// A running cloud stand-in on a free port, a machine identity of its customer, and the
    /// service's gateway to it; a fresh temp folder per test.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        public const string CustomerId = "6f1d4c9e-0000-4000-8000-00000000c0de";

        /// <summary>
        /// The machine's RSA key, with which Identity decrypts.
        /// </summary>
        public static readonly System.Security.Cryptography.RSA MachineKey = System.Security.Cryptography.RSA.Create(2048);

        static CloudFixture()
        {
            // The service reads its host settings through ServiceLocator and its machine password
            // from the provider the installer's key gives; plain values here.
            SecurityUtil.ProtectDataPasswordProvider ??= () => "cloud-tests-machine-password";
            // Fakes are registered only when no registry exists yet, so an earlier registration in
            // the same process is kept.
            if (ServiceLocator.Registry == null)
            {
                ServiceLocator.Register(Fake<IRegistry>.Of(), Fake<IServices>.Of(), Fake<IUsers>.Of(), Fake<IPrinters>.Of(), Fake<IRenderer>.Of(), Fake<IUserScopeStorage>.Of());
            }
        }

        public CloudFixture()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped so that CloudStandIn
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            StandIn = new CloudStandIn(port, CustomerId);
            StandIn.Start();
            Folder = Directory.CreateTempSubdirectory("cloud-tests").FullName;
            Gateway = NewGateway(() => OfflineReports++);
        }

        public CloudStandIn StandIn { get; }
        public string Folder { get; }
        public ICloudApiGateway Gateway { get; }
        public int OfflineReports { get; private set; }

        /// <summary>
        /// Property getters are matched by their accessor names such as get_CustomerId.
        /// GetAuthorization returns the Base64 SHA-256 of the bytes it is given, and RsaDecrypt
        /// uses MachineKey with PKCS#1 padding. Any other member returns null or its type's
        /// default.
        /// </summary>
        public ISecurePullPrintIdentity Identity { get; } = Fake<ISecurePullPrintIdentity>.Of((name, args) => name switch
        {
            "get_CustomerId" => CustomerId,
            "get_MachineId" => "machine-1",
            "get_SiteKey" => "site-key",
            "GetAuthorization" => Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData((byte[])args[0])),
            "RsaDecrypt" => MachineKey.Decrypt((byte[])args[0], System.Security.Cryptography.RSAEncryptionPadding.Pkcs1),
            _ => null
        });

        /// <summary>
        /// For example, "report.pdf" becomes "enc:report.pdf"; every other member returns null.
        /// </summary>
        public IJobNameCoder JobNameCoder { get; } = Fake<IJobNameCoder>.Of((name, args) => name == "EncryptDocumentName" ? "enc:" + args[0] : null);

        public ICloudApiGateway NewGateway(Action reportOffline, Uri apiUri = null)
        {
            // A test can pass apiUri to route calls elsewhere, such as through a proxy; the same
            // channel is given for both channel parameters.
            var channel = new ChannelManager<ISecurePrintCloudService>(apiUri ?? StandIn.ApiUri, Identity, null, false, TimeSpan.FromSeconds(10)).GetChannel();
            return new CloudApiGateway(channel, channel, Identity, Fake<IRegistry>.Of(), JobNameCoder, reportOffline);
        }

        /// <summary>
        /// Every manager made here caches under Folder/settings, so a later manager reads what an
        /// earlier one stored.
        /// </summary>
        public SettingsManager NewSettingsManager(ICloudApiGateway gateway = null) =>
            new SettingsManager(gateway ?? Gateway, Fake<IFeatureFlagsProvider>.Of(), Path.Combine(Folder, "settings"));

        /// <summary>
        /// In-memory user scope storage, per user and path.
        /// </summary>
        public static IUserScopeStorage NewUserScopeStorage()
        {
            var files = new ConcurrentDictionary<string, byte[]>();
            return Fake<IUserScopeStorage>.Of((name, args) =>
            {
                // With args ("a", "u", "p") the key is "u\a:p"; Write stores args[3] under that
                // key, and Read returns null when the key is absent.
                var key = $"{args[1]}\\{args[0]}:{args[2]}";
                switch (name)
                {
                    case "Read": return files.TryGetValue(key, out var data) ? data : null;
                    case "Write": files[key] = (byte[])args[3]; return null;
                    case "Delete": files.TryRemove(key, out _); return null;
                    default: return null;
                }
            });
        }

        public void Dispose()
        {
            StandIn.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
