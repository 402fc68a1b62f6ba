using System;
using System.IO;
using System.Text;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// The service's data protection, with its own password provider, in the same format as
    /// ElteLix.PrintAgent.SecurityUtil, so what the service protects the agent can read.
    /// </summary>
    public static class SecurityUtil
    {
        public static Func<string> ProtectDataPasswordProvider;

        public static byte[] Protect(byte[] data)
        {
            return PrintAgent.SecurityUtil.ProtectWith(Password(), data);
        }

        public static byte[] Unprotect(byte[] data)
        {
            return PrintAgent.SecurityUtil.UnprotectWith(Password(), data);
        }

        public static string Protect(string data)
        {
            return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(data)));
        }

        public static string Unprotect(string data)
        {
            return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(data)));
        }

        public static void MachineEncrypt(Stream output, Action<Stream> writer)
        {
            PrintAgent.SecurityUtil.MachineEncryptWith(Password(), output, writer);
        }

        public static void MachineDecrypt(Stream input, Action<Stream> reader)
        {
            PrintAgent.SecurityUtil.MachineDecryptWith(Password(), input, reader);
        }

        /// <summary>
        /// Encrypts a user's data with a key derived from the site key and the user's name, so only
        /// the same user on the same site reads it back; another key fails with a
        /// CryptographicException.
        /// </summary>
        public static byte[] UserDataEncrypt(string siteKey, string userPrincipalName, byte[] data)
        {
            return PrintAgent.SecurityUtil.ProtectWith(UserPassword(siteKey, userPrincipalName), data);
        }

        public static byte[] UserDataDecrypt(string siteKey, string userPrincipalName, byte[] data)
        {
            return PrintAgent.SecurityUtil.UnprotectWith(UserPassword(siteKey, userPrincipalName), data);
        }

        private static string Password()
        {
            return PrintAgent.SecurityUtil.MachinePassword(ProtectDataPasswordProvider);
        }

        private static string UserPassword(string siteKey, string userPrincipalName)
        {
            if (string.IsNullOrEmpty(siteKey)) throw new ArgumentException("siteKey");
            return siteKey + "|" + (userPrincipalName ?? "").ToLowerInvariant();
        }
    }
}
