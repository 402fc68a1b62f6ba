using Evritro.Mps.SecurePullPrint.Interfaces;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Packs a job into the form the local job store keeps on disk, and reads it back.
	/// Layout (v3): "v3", a flags byte, the coded job info (length-prefixed), the coded meta-data
	/// (length-prefixed, -1 when there is none), then the coded job data up to the end.
	/// </summary>
	public static class JobPacker
	{
		private const string CurrentHeader = "v3";
		private const int HeaderLength = 2;

		/// <summary>
		/// Writes the job, its meta-data and its data, each coded by the coder.
		/// </summary>
		public static void SaveToPersistStore(Job job, JobCoder coder, Stream output)
		{
			JobHeaderFlags flags = new JobHeaderFlags
			{
				Encrypted = coder.CodingFlags.Encrypted,
				UseAes256 = coder.CodingFlags.UseAes256,
				HasMetaData = job.MetaData != null
			};

			output.Write(Encoding.ASCII.GetBytes(CurrentHeader), 0, HeaderLength);
			output.WriteByte(flags.ToByte());

			WriteBlock(output, coder, job.Identifier, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(job)));
			WriteBlock(output, coder, job.Identifier, job.MetaData == null ? null : Encoding.UTF8.GetBytes(job.MetaData));

			if (job.JobDataProvider != null)
			{
				using (Stream data = job.JobDataProvider.GetJobDataStream())
				using (Stream coded = coder.Encode(data, job.Identifier))
				{
					coded.CopyTo(output);
				}
			}
		}

		/// <summary>
		/// Reads the format header ("v1", "v2" or "v3") at the start of a stored job.
		/// </summary>
		public static string ReadHeader(Stream input)
		{
			byte[] header = ReadExactly(input, HeaderLength);
			return Encoding.ASCII.GetString(header);
		}

		/// <summary>
		/// Reads the flags byte that follows a v3 header.
		/// </summary>
		public static JobHeaderFlags ReadFlags(Stream input)
		{
			int value = input.ReadByte();
			if (value < 0)
				throw new InvalidDataException("Stored job has no flags.");
			return JobHeaderFlags.FromByte((byte)value);
		}

		/// <summary>
		/// Reads the job info and meta-data following the header (and flags); the stream is left
		/// at the start of the job data.
		/// </summary>
		public static Job ReadJobInfo(Guid jobId, JobCoder coder, Stream input)
		{
			Job job = JsonConvert.DeserializeObject<Job>(Encoding.UTF8.GetString(ReadBlock(input, coder, jobId)));
			byte[] metaData = ReadBlock(input, coder, jobId);
			job.MetaData = metaData == null ? null : Encoding.UTF8.GetString(metaData);
			job.Identifier = jobId;
			return job;
		}

		/// <summary>
		/// Moves a stream over a stored job to the start of its job data.
		/// </summary>
		internal static void SkipToJobData(Stream input)
		{
			if (ReadHeader(input) == CurrentHeader)
				ReadFlags(input);
			SkipBlock(input);
			SkipBlock(input);
		}

		#region Private Methods

		private static void WriteBlock(Stream output, JobCoder coder, Guid jobId, byte[] plain)
		{
			if (plain == null)
			{
				output.Write(BitConverter.GetBytes(-1), 0, 4);
				return;
			}

			using (MemoryStream coded = new MemoryStream())
			{
				using (Stream encoded = coder.Encode(new MemoryStream(plain), jobId))
				{
					encoded.CopyTo(coded);
				}
				output.Write(BitConverter.GetBytes((int)coded.Length), 0, 4);
				coded.Position = 0;
				coded.CopyTo(output);
			}
		}

		private static byte[] ReadBlock(Stream input, JobCoder coder, Guid jobId)
		{
			int length = BitConverter.ToInt32(ReadExactly(input, 4), 0);
			if (length < 0)
				return null;

			using (Stream decoded = coder.Decode(new MemoryStream(ReadExactly(input, length)), jobId))
			using (MemoryStream plain = new MemoryStream())
			{
				decoded.CopyTo(plain);
				return plain.ToArray();
			}
		}

		private static void SkipBlock(Stream input)
		{
			int length = BitConverter.ToInt32(ReadExactly(input, 4), 0);
			if (length > 0)
				ReadExactly(input, length);
		}

		private static byte[] ReadExactly(Stream input, int count)
		{
			byte[] buffer = new byte[count];
			int read = 0, n;
			while (read < count && (n = input.Read(buffer, read, count - read)) > 0)
				read += n;
			if (read < count)
				throw new InvalidDataException("Stored job is truncated.");
			return buffer;
		}

		#endregion Private Methods
	}
}
