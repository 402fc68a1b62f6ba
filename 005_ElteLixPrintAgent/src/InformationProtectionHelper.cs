/*
 * Replaces a string with a tagged, truncated SHA-1 digest so the plain text need not be stored.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.PrintAgent
{
    public static class InformationProtectionHelper
    {
        public static string Hash(string str)
        {
            if (string.IsNullOrEmpty(str) || str.StartsWith("Hash-SHA1:", StringComparison.OrdinalIgnoreCase))
            {
                return str;
            }

            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                byte[] computedHash = sha1.ComputeHash(Encoding.UTF8.GetBytes(str));

                // Twelve bytes encode to 16 Base64 characters with no padding. The prefix makes a
                // second call return the value unchanged.
                return "Hash-SHA1:" + Convert.ToBase64String(computedHash.Take(12).ToArray());
            }
        }
    }
}
