/*
 * Provides a per-machine password that is generated once, stored AES-encrypted in a file and
 * decrypted on later calls. The key is derived from the machine GUID in local configuration, so
 * reading the file back depends on that GUID staying unchanged.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Unix.Native;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.PrintAgent
{
	public static class MachinePasswordManager
	{
		public const string EncryptedPasswordFile = "/Library/Application Support/Evritro/PrintScout/AppData/MachineKey";

		private static readonly object _lock = new object();
		private static byte[] _encryptionKey;
		/// <summary>
		/// The 16-byte GUID is repeated to make a 32-byte key, which selects AES-256. The key is
		/// computed once and cached for the process.
		/// </summary>
		private static byte[] EncryptionKey
		{
			get
			{
				if (_encryptionKey == null)
				{
					var machineGuid = LocalConfig.Current.PrepareMachineGuid();
					var bytes = machineGuid.ToByteArray();
					_encryptionKey = bytes.Concat(bytes).ToArray();
					Logger.Log("[MachinePasswordManager.EncryptionKey] Generated from machineGuid");
				}
				return _encryptionKey;
			}
		}

		public static string GetOrCreatePrintScoutMachinePassword()
		{
			lock (_lock)
			{
				// The lock keeps two concurrent first calls from each generating and writing a
				// different password.
				return ReadPassword() ?? CreateAndSavePassword() ?? throw new InvalidOperationException("Create password returned null");
			}
		}

		private static string ReadPassword()
		{
			var encrypted = ReadPasswordFile();
			if (encrypted == null)
			{
				return null;
			}
			return DecryptPassword(encrypted);
		}

		private static string CreateAndSavePassword()
		{
			Logger.Log("[MachinePasswordManager.CreateAndSavePassword]");
			// Base64 of 16 random GUID bytes gives a 24-character password.
			var password = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
			WritePasswordFile(EncryptPassword(password));
			return password;
		}

		private static string DecryptPassword(byte[] encrypted)
		{
			// File layout: byte 0 is a marker that is not checked on read, bytes 1-16 are the IV,
			// and the rest is ciphertext.
			var iv = encrypted.Skip(1).Take(16).ToArray();
			using (var aesProvider = new AesCryptoServiceProvider { Key = EncryptionKey, IV = iv })
			using (var transform = aesProvider.CreateDecryptor())
			{
				var decBytes = transform.TransformFinalBlock(encrypted, 1 + 16, encrypted.Length - (1 + 16));
				return Encoding.UTF8.GetString(decBytes);
			}
		}

		private static byte[] EncryptPassword(string password)
		{
			var passwordBytes = Encoding.UTF8.GetBytes(password);
			var ivBytes = Guid.NewGuid().ToByteArray();
			using (var aesProvider = new AesCryptoServiceProvider { Key = EncryptionKey, IV = ivBytes })
			using (var transform = aesProvider.CreateEncryptor())
			{
				var encBytes = transform.TransformFinalBlock(passwordBytes, 0, passwordBytes.Length);
				// With the provider's default CBC mode and PKCS7 padding, a 24-byte password
				// encrypts to 32 bytes, so the file is 1 + 16 + 32 = 49 bytes.
				var encrypted = new byte[] { 0x01 }.Concat(ivBytes).Concat(encBytes).ToArray();
				return encrypted;
			}
		}

		private static void WritePasswordFile(byte[] bytes)
		{
			System.IO.File.WriteAllBytes(EncryptedPasswordFile, bytes);
			// Restricts the file to owner read and write.
			Syscall.chmod(EncryptedPasswordFile, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR); // chmod 600
		}

		private static byte[] ReadPasswordFile()
		{
			try
			{
				return System.IO.File.ReadAllBytes(EncryptedPasswordFile);
			}
			catch (System.IO.FileNotFoundException)
			{
				// Only a missing file means there is no password yet. Other I/O errors, including
				// a missing directory, propagate to the caller.
				return null;
			}
		}
	}
}
