using System;
using System.Security.Cryptography;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// The machine's identity as the installer saved it in SecureKey.bin (through the print agent's
    /// SecurePullPrintIdentity). Current is loaded on first use and kept once a key was found; while
    /// none is found, each read tries again.
    /// </summary>
    public class SecurePullPrintIdentity : ISecurePullPrintIdentity
    {
        private static readonly object LockObj = new object();
        private static SecurePullPrintIdentity _current;

        private readonly PrintAgent.Registration.SecurePullPrintIdentity _identity;

        public static SecurePullPrintIdentity Current
        {
            get
            {
                lock (LockObj)
                {
                    if (_current != null)
                    {
                        return _current;
                    }

                    var identity = new SecurePullPrintIdentity(new PrintAgent.Registration.SecurePullPrintIdentity());
                    if (!identity._identity.LoadLocalEncryptedSecureKey())
                    {
                        Logger.LogError("[SecurePullPrintIdentity.Current] No secure key found in '{0}'", PrintAgent.Registration.SecurePullPrintIdentity.localSecureKeyFile);
                        return identity;
                    }

                    Logger.Log("[SecurePullPrintIdentity.Current] Loaded identity of machine {0}", identity.MachineId);
                    return _current = identity;
                }
            }
        }

        public SecurePullPrintIdentity(PrintAgent.Registration.SecurePullPrintIdentity identity)
        {
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        }

        public string CustomerId => _identity.SecureKey?.CustomerId;

        public string MachineId => _identity.SecureKey?.MachineId;

        public string SiteKey => _identity.SiteKey;

        /// <summary>
        /// The base64 RSA signature (SHA-256, PKCS#1) of the data, made with the machine's private key.
        /// </summary>
        public string GetAuthorization(byte[] dataToSign)
        {
            using (var rsa = CreateRsa())
            {
                return Convert.ToBase64String(rsa.SignData(dataToSign ?? new byte[0], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        public byte[] RsaDecrypt(byte[] bytes)
        {
            using (var rsa = CreateRsa())
            {
                return rsa.Decrypt(bytes, RSAEncryptionPadding.Pkcs1);
            }
        }

        private RSA CreateRsa()
        {
            var privateKey = _identity.PrivateRsaKey ?? throw new InvalidOperationException("No private key in the secure key");
            var rsa = RSA.Create();
            rsa.FromXmlString(privateKey);
            return rsa;
        }
    }
}
