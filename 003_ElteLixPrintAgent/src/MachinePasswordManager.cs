using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Unix.Native;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Persist the encrypted machine password.
    /// </summary>
    public static class MachinePasswordManager
    {
        public const string EncryptedPasswordFile = "/Library/Application Support/Evritro/PrintScout/AppData/MachineKey";

        static object _lock = new object();

        static byte[] _encryptionKey;
        /// <summary>
        /// The key is 32 bytes: the 16 bytes of the machine GUID repeated twice. Every stored
        /// password depends on it, so any change to the GUID or to this derivation makes existing
        /// files undecryptable.
        /// </summary>
        static byte[] EncryptionKey
        {
            get
            {
                if (_encryptionKey == null)
                {
                    // NOTE: Do NOT change the logic or the encryption algorithm. Otherwise password will fail to decrypt
                    var passwordGuid = LocalConfig.Current.PrepareMachineGuid(machineGuid: null, throwIfInvalid: false);
                    var guidBytes = passwordGuid.ToByteArray();
                    _encryptionKey = guidBytes.Concat(guidBytes).ToArray(); // use the 256 bit guid as the key
                    Log.ReportInfo("[MachinePasswordManager.EncryptionKey] Generated from machineGuid");
                }

                return _encryptionKey;
            }
        }

        /// <summary>
        /// The lock makes the read-or-create step atomic, so two threads cannot each create and
        /// write a different password.
        /// </summary>
        public static string GetOrCreatePrintScoutMachinePassword()
        {
            lock (_lock)
            {
                // If a file exists but cannot be decrypted, the exception propagates. A new
                // password is created only when the file is absent.
                return ReadPassword() ?? CreateAndSavePassword()
                        ?? throw new InvalidOperationException("Create password returned null");
            }
        }

        static string ReadPassword()
        {
            var encryptedBytes = ReadPasswordFile();
            return (encryptedBytes == null) ? null : DecryptPassword(encryptedBytes);
        }

        static string CreateAndSavePassword()
        {
            Log.ReportInfo("[MachinePasswordManager.CreateAndSavePassword]");
            // The password is 16 random GUID bytes in Base64, which gives 24 characters.
            var password = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            WritePasswordFile(EncryptPassword(password));
            return password;
        }

        /// <summary>
        /// Expects at least 17 bytes: a 1-byte header, then a 16-byte IV. The header value is not
        /// checked.
        /// </summary>
        static string DecryptPassword(byte[] encrypted)
        {
            // The first byte is the header.
            // The next 16 bytes are the IV.
            // The remaining bytes are the password which we need to decrypt.
            byte[] iv = encrypted.Skip(1).Take(16).ToArray();
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = EncryptionKey;

                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor())
                {
                    // The ciphertext starts at offset 17, after the header and IV.
                    var decrypted = decryptor.TransformFinalBlock(encrypted, 17, encrypted.Length-17);
                    return Encoding.UTF8.GetString(decrypted);
                }
            }
        }

        static byte[] EncryptPassword(string password)
        {
            var passwordBytes = Encoding.UTF8.GetBytes(password);

            // We need to know these initialization vectors to decrypt.  As
            // such, this is the security blanket.  The first byte of the
            // resulting encrypted data will be a header of value 1.  We will write
            // the IV from encryption, and then the encrypted password.  This is needed
            // in order to help us decrypt later on.
            byte[] vectors = Guid.NewGuid().ToByteArray();

            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = EncryptionKey;
                aes.IV = vectors;

                using (var encryptor = aes.CreateEncryptor())
                {
                    // With the default PKCS7 padding, the 24-byte password becomes 32 bytes, so
                    // the file is 1 + 16 + 32 = 49 bytes.
                    var encrypted = encryptor.TransformFinalBlock(passwordBytes, 0, passwordBytes.Length);

                    // So we would have the following:
                    //  [ HEADER (1 BYTE)][ IV (16 Bytes)][ PASSWORD BLOCK ]
                    return new byte[] { 1 }.Concat(vectors).Concat(encrypted).ToArray();
                }
            }
        }

        static void WritePasswordFile(byte[] bytes)
        {
            // Owner read/write only (0600) is applied after the file is written.
            File.WriteAllBytes(EncryptedPasswordFile, bytes);
            // At the very least we need write permission for root.
            Syscall.chmod(EncryptedPasswordFile, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR);
        }

        /// <summary>
        /// Only a missing file counts as "no password". Other I/O errors, such as a missing
        /// directory, propagate.
        /// </summary>
        static byte[] ReadPasswordFile()
        {
            try
            {
                return File.ReadAllBytes(EncryptedPasswordFile);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }
    }
}
