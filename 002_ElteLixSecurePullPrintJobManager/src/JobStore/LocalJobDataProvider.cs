using Evritro.Mps.SecurePullPrint.Interfaces;
using System;
using System.IO;

namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Gives the data of a job held in the local job store, decoded by the store's coder.
	/// </summary>
	public class LocalJobDataProvider : IJobDataProvider
	{
		private readonly Guid _jobId;
		private readonly string _filename;
		private readonly JobCoder _coder;

		public LocalJobDataProvider(Guid jobId, string filename, JobCoder coder)
		{
			_jobId = jobId;
			_filename = filename;
			_coder = coder;
		}

		/// <summary>
		/// The job data in its original form; the caller disposes the stream.
		/// </summary>
		public Stream GetJobDataStream()
		{
			return _coder.Decode(GetStreamAsPersisted(), _jobId);
		}

		/// <summary>
		/// The job data as coded in the store; the caller disposes the stream.
		/// </summary>
		public Stream GetStreamAsPersisted()
		{
			FileStream file = new FileStream(_filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
			try
			{
				JobPacker.SkipToJobData(file);
				return file;
			}
			catch
			{
				file.Dispose();
				throw;
			}
		}

		public override string ToString()
		{
			return "LocalJobDataProvider:" + _filename;
		}
	}
}
