using System;
using System.IO;

namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Describes an object capable of encoding and decoding a job stream
	/// </summary>
	public interface IJobCoder : IJobNameCoder
	{
		/// <summary>
		/// Decode a job from coded persistence into a pure form
		/// </summary>
		/// <param name="stream">job coded in persistent form held in this system</param>
		/// <param name="salt">may be a jobId</param>
		/// <returns>the pure form of the job</returns>
		Stream Decode(Stream stream, Guid salt);

		/// <summary>
		/// Encodes a job into a the form suitable for the job store to remember and share
		/// </summary>
		/// <param name="stream">the pure form of the job</param>
		/// <param name="salt">super key</param>
		/// <returns>job coded in persistent form suitable for sharing and persisting</returns>
		Stream Encode(Stream stream, Guid salt);

		/// <summary>
		/// Explains the coding flags describing the actual encoding applied.
		/// </summary>
		CodingFlags CodingFlags { get; }
	}
}
