/*
 * Encrypts data with AES under a key derived from a password with PBKDF2, using SHA-256, 10000
 * iterations and a fresh random salt for each blob. Each protected blob starts with a format byte,
 * the salt and the IV, and MachineDecryptWith reads that header back before decrypting the rest.
 * The byte, string and stream entry points use the password from ProtectDataPasswordProvider and
 * throw while it is unset or returns an empty string. Encrypt and Decrypt instead take either a
 * site password or the built-in passphrase, and they prefix the base64 result with the method
 * name.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Protects data with the machine password that ProtectDataPasswordProvider gives (AES-256,
    /// key derived per blob with PBKDF2). A protected blob is: version byte, 16-byte salt, 16-byte
    /// IV, cipher text. Encrypt/Decrypt protect installer values as "Method:base64" strings.
    /// </summary>
    public static class SecurityUtil
    {
        /// <summary>
        /// Written as the first byte of every blob; any other first byte makes decryption throw.
        /// </summary>
        private const byte FormatVersion = 0x01;
        private const int SaltSize = 16;
        private const int IvSize = 16;
        /// <summary>
        /// Changing this count or the sizes above makes blobs written earlier unreadable.
        /// </summary>
        private const int Iterations = 10000;
        private const string DefaultMethod = "Default";
        private const string SitePasswordMethod = "SitePassword";
        private const string DefaultPassphrase = "PrintScout.InstallConfig";

        /// <summary>
        /// Read on every call, so it must be set before the first Protect, Unprotect or machine
        /// stream call.
        /// </summary>
        public static Func<string> ProtectDataPasswordProvider;

        #region Protect
        public static byte[] Protect(byte[] data)
        {
            return ProtectWith(MachinePassword(ProtectDataPasswordProvider), data);
        }

        public static byte[] Unprotect(byte[] data)
        {
            return UnprotectWith(MachinePassword(ProtectDataPasswordProvider), data);
        }

        public static string Protect(string data)
        {
            // The UTF-8 text is protected and the blob is returned as base64; Unprotect below
            // reverses both steps.
            return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(data)));
        }

        public static string Unprotect(string data)
        {
            return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(data)));
        }
        #endregion

        #region Machine streams
        /// <summary>
        /// Everything the writer writes to the stream it is given reaches output encrypted.
        /// </summary>
        public static void MachineEncrypt(Stream output, Action<Stream> writer)
        {
            // The writer must finish before it returns, because the encrypting stream is disposed
            // right after, and disposing it writes the final block.
            MachineEncryptWith(MachinePassword(ProtectDataPasswordProvider), output, writer);
        }

        /// <summary>
        /// The reader is given a stream of the plain data of input.
        /// </summary>
        public static void MachineDecrypt(Stream input, Action<Stream> reader)
        {
            // The reader must consume the stream inside the callback, because the stream is
            // disposed when the callback returns.
            MachineDecryptWith(MachinePassword(ProtectDataPasswordProvider), input, reader);
        }
        #endregion

        #region Installer values
        /// <summary>
        /// Encrypts with the passphrase when it gives one ("SitePassword" method), otherwise with
        /// the built-in installer passphrase ("Default" method).
        /// </summary>
        public static string Encrypt(string plainText, Func<string> passphrase)
        {
            var sitePassword = passphrase?.Invoke();
            // A null passphrase delegate, or one that returns null or empty, selects the Default
            // method.
            var method = string.IsNullOrEmpty(sitePassword) ? DefaultMethod : SitePasswordMethod;
            var password = method == DefaultMethod ? DefaultPassphrase : sitePassword;
            // For example, a site password gives "SitePassword:" followed by the base64 blob; a
            // null plain text is encrypted as an empty string.
            return method + ":" + Convert.ToBase64String(ProtectWith(password, Encoding.UTF8.GetBytes(plainText ?? "")));
        }

        /// <summary>
        /// An empty value stays empty. With dontThrow a value that cannot be decrypted gives null.
        /// </summary>
        public static string Decrypt(string encrypted, Func<string> passphrase, bool dontThrow)
        {
            if (string.IsNullOrEmpty(encrypted))
            {
                return encrypted;
            }

            try
            {
                var method = GetEncryptionMethod(encrypted);
                // The Default method never calls passphrase; SitePassword with no non-empty
                // passphrase throws below.
                var password = method == SitePasswordMethod ? passphrase?.Invoke() : DefaultPassphrase;
                if (method == null || string.IsNullOrEmpty(password))
                {
                    throw new CryptographicException("Cannot decrypt value with method '" + method + "'");
                }
                // Skips the method name and its colon before decoding the base64 blob.
                var data = Convert.FromBase64String(encrypted.Substring(method.Length + 1));
                return Encoding.UTF8.GetString(UnprotectWith(password, data));
            }
            catch (Exception) when (dontThrow)
            {
                // Only with dontThrow are errors from parsing, decoding or decrypting turned into
                // null; otherwise they propagate.
                return null;
            }
        }

        /// <summary>
        /// Returns the method an Encrypt result names, or null for a value of another form.
        /// </summary>
        public static string GetEncryptionMethod(string encrypted)
        {
            var colon = encrypted?.IndexOf(':') ?? -1;
            // A missing colon (-1) or a colon at position 0 means there is no method prefix.
            if (colon <= 0) return null;
            var method = encrypted.Substring(0, colon);
            // Only the two known prefixes count; any other text before the colon gives null.
            return method == DefaultMethod || method == SitePasswordMethod ? method : null;
        }
        #endregion

        #region helpers
        internal static string MachinePassword(Func<string> provider)
        {
            var password = provider?.Invoke();
            if (string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("No password for protecting data: ProtectDataPasswordProvider is not set");
            }
            return password;
        }

        internal static byte[] ProtectWith(string password, byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The byte array goes through the stream path, so both entry points share one blob
                // format.
                MachineEncryptWith(password, output, stream => stream.Write(data, 0, data.Length));
                return output.ToArray();
            }
        }

        internal static byte[] UnprotectWith(string password, byte[] data)
        {
            // Assigned inside the callback, while the decrypting stream is still open.
            byte[] result = null;
            using (var input = new MemoryStream(data))
            {
                MachineDecryptWith(password, input, stream =>
                {
                    using (var plain = new MemoryStream())
                    {
                        stream.CopyTo(plain);
                        result = plain.ToArray();
                    }
                });
            }
            return result;
        }

        internal static void MachineEncryptWith(string password, Stream output, Action<Stream> writer)
        {
            // Because each blob gets a new salt, the same password yields a different key every
            // time, so the salt must be stored with the blob.
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey(password, salt);
                // A random IV for each blob, written after the salt, so decryption finds it at
                // offset 17.
                aes.GenerateIV();
                output.WriteByte(FormatVersion);
                output.Write(salt, 0, salt.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                // leaveOpen keeps output usable for the caller after the CryptoStream is disposed;
                // disposing it writes the final padded block.
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen: true))
                {
                    writer(crypto);
                }
            }
        }

        internal static void MachineDecryptWith(string password, Stream input, Action<Stream> reader)
        {
            // An empty stream gives -1 here and also fails this check.
            if (input.ReadByte() != FormatVersion)
            {
                throw new CryptographicException("Unknown format of protected data");
            }
            // ReadExactly throws if the input ends before the 16 bytes of the salt or the IV.
            var salt = ReadExactly(input, SaltSize);
            var iv = ReadExactly(input, IvSize);
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey(password, salt);
                aes.IV = iv;
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read, leaveOpen: true))
                {
                    reader(crypto);
                }
            }
        }

        internal static byte[] DeriveKey(string password, byte[] salt)
        {
            // 32 bytes make an AES-256 key.
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
        }

        private static byte[] ReadExactly(Stream input, int count)
        {
            var buffer = new byte[count];
            input.ReadExactly(buffer, 0, count);
            return buffer;
        }
        #endregion
    }
}
