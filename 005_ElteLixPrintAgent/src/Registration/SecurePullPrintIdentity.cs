/*
 * Holds an agent's secure key, a site key plus a private RSA key in XML form, exposes its parts,
 * and derives the matching public key. The key is saved by serializing it with
 * DataContractSerializer, passing the bytes through SecurityUtil.Protect and writing them to
 * SecureKey.bin under the application data path. Loading reverses those steps.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;

using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.Registration
{
    public class SecurePullPrintIdentity
    {
        /// <summary>
        /// The path is computed at type initialization from LocalConfig.Current, and it is a public
        /// mutable static field.
        /// </summary>
        public static string localSecureKeyFile = Utilities.PathCombine(LocalConfig.Current.ApplicationDataPath, "SpoolerService", "Registration", "SecureKey.bin");

        public SecureKey SecureKey { get; private set; }

        public SecurePullPrintIdentity()
        {
        }

        internal string SiteKey
        {
            get { return SecureKey?.SiteKey; }
        }

        internal string PrivateRsaKey
        {
            get { return SecureKey?.PrivateRsaKey; }
        }

        /// <summary>
        /// Imports the private key XML and exports with false, which yields only the public
        /// parameters. A new provider is created on each read.
        /// </summary>
        internal string PublicRsaKey
        {
            get
            {
                if (SecureKey == null) return null;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(SecureKey.PrivateRsaKey);
                    return rsa.ToXmlString(false);
                }
            }
        }

        public void SetSecureKey(SecureKey secureKey)
        {
            // A null key is rejected here, so clearing SecureKey happens only when loading fails.
            if (secureKey == null) { throw new ArgumentNullException("secureKey"); }
            this.SecureKey = secureKey;
        }

        public void SaveLocalEncryptedSecureKey()
        {
            if (SecureKey == null)
            {
                Logger.Log("[SecurePullPrintIdentity.SaveLocalEncryptedSecureKey] Skip since SecureKey is empty.");
                return;
            }
            try
            {
                using (var plainMemoryStream = new MemoryStream())
                {
                    var serializer = new DataContractSerializer(typeof(SecureKey));
                    serializer.WriteObject(plainMemoryStream, SecureKey);
                    // The folder is created before the protected bytes are written. On failure the
                    // error is logged and rethrown wrapped in ApplicationException.
                    Utilities.EnsureFolderCreated(Path.GetDirectoryName(localSecureKeyFile));
                    var protectedBytes = SecurityUtil.Protect(plainMemoryStream.ToArray());
                    File.WriteAllBytes(localSecureKeyFile, protectedBytes);
                }
                Logger.Log("[SecurePullPrintIdentity] Saved site key to encrypted file '{0}'", SecureKey.SiteKey.GetHashCode());
            }
            catch (Exception ex)
            {
                var message = string.Format("[SecurePullPrintIdentity] Could not save the local Secure Key file to '{0}' - {1}", localSecureKeyFile, ex.Message);
                Logger.LogError(message);
                throw new ApplicationException(message, ex);
            }
        }

        /// <summary>
        /// Returns true only when the file exists and its contents decode. A missing file returns
        /// false and leaves SecureKey unchanged, while a read or decode failure is logged, clears
        /// SecureKey and returns false.
        /// </summary>
        public bool LoadLocalEncryptedSecureKey()
        {
            try
            {
                if (File.Exists(localSecureKeyFile))
                {
                    var protectedBytes = File.ReadAllBytes(localSecureKeyFile);
                    byte[] plainBytes;
                    plainBytes = SecurityUtil.Unprotect(protectedBytes);
                    using (var protectedMemoryStream = new MemoryStream(plainBytes))
                    {
                        var serializer = new DataContractSerializer(typeof(SecureKey));
                        SecureKey = (SecureKey)serializer.ReadObject(protectedMemoryStream);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("[SecurePullPrintIdentity] Could not load the local Customer Key file from '{0}' - {1}", localSecureKeyFile, ex.Message));
                SecureKey = null;
            }
            return false;
        }
    }
}
