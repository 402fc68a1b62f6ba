using Newtonsoft.Json.Linq;
using ElteLix.SecurePullPrint.Core;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElteLix.SecurePullPrint.Service
{
    internal static class Obfuscation {

        public static string AssembleUserHash(string userPrincipalName)
        {
            var regex = new Regex(@"^(?<domain>.*)\\(?<username>.*)|(?<username>[^\@]*)@(?<domain>.*)|(?<username>.*)$");
            var match = regex.Match(userPrincipalName);
            // pre-pend a + to guarantee a hash doesn't just match the same user on a different domain
            // fallback to just username
            var username = $"+{match.Groups["username"].Value}";

            // if we're not using a username only hash then we'd use @ in regex and still have match.Groups["domain"]
            if (match.Groups["domain"].Success)
            {
                // EG @ad.somedomain.com
                username = $"{match.Groups["domain"].Value.Split(new[] { '.' }).FirstOrDefault()}{username}";
            }

            var sha256 = new SHA256CryptoServiceProvider();
            var usernameBytes = Encoding.UTF8.GetBytes(username.ToLowerInvariant());
            // Only the first 16 of the 32 SHA-256 bytes are kept, so the result is 32 lowercase
            // hex characters.
            var usernameHash = BitConverter.ToString(sha256.ComputeHash(usernameBytes), 0, 16).Replace("-", string.Empty);
            return usernameHash.ToLowerInvariant();
        }

        public static string AssembleEmailPinHash(string email, string pin)
        {
            var sha256 = new SHA256CryptoServiceProvider();
            // Both parts are lowercased, so the hash ignores case in the email and in the pin. The
            // result is the full 64-character hex digest.
            var body = $"{email.ToLowerInvariant()}:{pin.ToLowerInvariant()}";
            var bytes = Encoding.UTF8.GetBytes(body);
            var str = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", string.Empty);
            return str.ToLowerInvariant();
        }

        /// <summary>
        /// Returns null when the claim is absent. A malformed token, including one with no second
        /// dot-separated part, is logged and also returns null.
        /// </summary>
        public static string TryGetUserReferenceIdFromToken(this string jwtTokenString)
        {
            try
            {
                return JObject.Parse(GetJwtBodyString(jwtTokenString))["urn:mps:claim:user-reference-id"]?.Value<string>();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[Obfuscation.TryGetUserReferenceIdFromToken] Return null.");
                return null;
            }
        }

        private static string GetJwtBodyString(string jwtTokenStr)
        {
            string encodedStr = jwtTokenStr.Split('.')[1].Replace('-', '+').Replace('_', '/');// Payload is the middle part.
            // Base64 length must be a multiple of 4. For example, a length of 10 has remainder 2,
            // so "==" is appended. A remainder of 1 still fails in FromBase64String.
            var strLenModFour = encodedStr.Length % 4;
            // Need padding with '=' to make the length of base64 string to be multiply of 4. 
            if (strLenModFour > 0)
            {
                encodedStr += new string('=', 4 - strLenModFour);
            }
            // Payload is flated as base64 encoded.
            return Encoding.UTF8.GetString(Convert.FromBase64String(encodedStr));
        }

        /// <summary>
        /// The key is the first 32 characters of customerId and the IV the first 16. customerId
        /// therefore needs at least 32 characters that each encode to one UTF-8 byte, or Substring
        /// or the Key/IV setters throw.
        /// </summary>
        internal static string AesEncryptContent(string customerId, string content)
        {
            if (string.IsNullOrWhiteSpace(customerId))
                throw new ArgumentException($"{nameof(customerId)} cannot be null or whitespace", $"{nameof(customerId)}");

            // transforming your data to encrypt into bytes
            byte[] dataToEncryptBytes = Encoding.UTF8.GetBytes(content);

            //converting securityKeys string to byte array
            var key = Encoding.UTF8.GetBytes(customerId.Substring(0, 32));

            //setting Initialization vector falue
            var iv = Encoding.UTF8.GetBytes(customerId.Substring(0, 16));

            byte[] encryptedBytes;
            using (Aes aesEncryption = Aes.Create())
            {
                //setting parameters to AES encryption properties 
                aesEncryption.Mode = CipherMode.CBC;
                aesEncryption.Key = key;
                aesEncryption.IV = iv;

                using (var encryptTransform = aesEncryption.CreateEncryptor())
                {
                    // Perform the actual AES encryption 
                    encryptedBytes = encryptTransform.TransformFinalBlock(dataToEncryptBytes, 0, dataToEncryptBytes.Length);
                }
            }

            return Convert.ToBase64String(encryptedBytes);
        }
    }
}
