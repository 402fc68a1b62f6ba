using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Codes jobs and document names with the customer key. Each job gets its own AES key, derived
	/// from the customer key with the job id as salt; a coded job is a random IV followed by the
	/// AES-CBC cipher text.
	/// </summary>
	public class JobCoder : IJobCoder
	{
		#region Private Fields

		private const int IvLength = 16;
		private readonly Guid _customerId;
		private readonly byte[] _key;
		private readonly CodingFlags _codingFlags;
		private readonly Action<string> _log;

		#endregion Private Fields

		/// <summary>
		/// Creates a coder for a customer.
		/// </summary>
		/// <param name="customerId">the customer, also part of the key derivation</param>
		/// <param name="key">the customer key; without one the customer id alone keys the coding</param>
		/// <param name="codingFlags">the coding to apply; null for the default (AES-256 encrypted)</param>
		/// <param name="log">optional receiver of diagnostic messages</param>
		public JobCoder(Guid customerId, byte[] key, CodingFlags codingFlags, Action<string> log)
		{
			_customerId = customerId;
			_key = key != null && key.Length > 0 ? key : customerId.ToByteArray();
			_codingFlags = codingFlags ?? new CodingFlags();
			_log = log;
		}

		///<inheritdoc/>
		public CodingFlags CodingFlags { get { return _codingFlags; } }

		///<inheritdoc/>
		public Stream Encode(Stream stream, Guid salt)
		{
			if (!_codingFlags.Encrypted)
				return stream;

			using (Aes aes = CreateAes(salt, "job"))
			{
				aes.GenerateIV();
				MemoryStream output = new MemoryStream();
				output.Write(aes.IV, 0, IvLength);
				using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen: true))
				{
					stream.CopyTo(crypto);
				}
				output.Position = 0;
				return output;
			}
		}

		///<inheritdoc/>
		public Stream Decode(Stream stream, Guid salt)
		{
			if (!_codingFlags.Encrypted)
				return stream;

			byte[] iv = new byte[IvLength];
			int read = 0, n;
			while (read < IvLength && (n = stream.Read(iv, read, IvLength - read)) > 0)
				read += n;

			// A job stored without data holds nothing after its info blocks.
			if (read == 0)
			{
				stream.Dispose();
				return new MemoryStream(new byte[0], false);
			}

			if (read < IvLength)
				throw new InvalidDataException("Coded job is truncated.");

			Aes aes = CreateAes(salt, "job");
			aes.IV = iv;
			return new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read);
		}

		///<inheritdoc/>
		public string EncryptDocumentName(string documentName, Guid jobId)
		{
			if (string.IsNullOrEmpty(documentName))
				return documentName;

			using (Aes aes = CreateAes(jobId, "name"))
			{
				// The IV is fixed per job so that the name alone is passed along.
				aes.IV = DeriveKey(jobId, "name-iv", IvLength);
				byte[] plain = Encoding.UTF8.GetBytes(documentName);
				return Convert.ToBase64String(aes.EncryptCbc(plain, aes.IV));
			}
		}

		///<inheritdoc/>
		public string DecryptDocumentName(string documentName, Guid jobId)
		{
			if (string.IsNullOrEmpty(documentName))
				return documentName;

			try
			{
				using (Aes aes = CreateAes(jobId, "name"))
				{
					byte[] coded = Convert.FromBase64String(documentName);
					return Encoding.UTF8.GetString(aes.DecryptCbc(coded, DeriveKey(jobId, "name-iv", IvLength)));
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
			{
				// Names that were never coded are passed through as they are.
				_log?.Invoke("[JobCoder.DecryptDocumentName] Name is not coded: " + ex.Message);
				return documentName;
			}
		}

		#region Private Methods

		private Aes CreateAes(Guid salt, string purpose)
		{
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			aes.Key = DeriveKey(salt, purpose, _codingFlags.UseAes256 ? 32 : 16);
			return aes;
		}

		private byte[] DeriveKey(Guid salt, string purpose, int length)
		{
			byte[] info = _customerId.ToByteArray().Concat(Encoding.ASCII.GetBytes(purpose)).ToArray();
			return HKDF.DeriveKey(HashAlgorithmName.SHA256, _key, length, salt.ToByteArray(), info);
		}

		#endregion Private Methods
	}
}
