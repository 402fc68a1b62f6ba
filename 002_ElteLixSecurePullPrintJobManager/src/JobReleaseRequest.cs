using Evritro.Mps.SecurePullPrint.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.JobManager
{
	/// <summary>
	/// A request to release jobs to one printer, as the job manager takes it (from the cloud, or
	/// built locally for a direct release).
	/// </summary>
	public class JobReleaseRequest
	{
		public JobReleaseRequest()
		{
		}

		public JobReleaseRequest(Guid jobReleaseId, IEnumerable<Job> jobs, Printer printer)
		{
			JobReleaseId = jobReleaseId;
			Jobs = jobs?.ToList();
			Printer = printer;
		}

		/// <summary>
		/// Empty for a direct release, which the cloud does not track.
		/// </summary>
		public Guid JobReleaseId { get; set; }

		public IEnumerable<Job> Jobs { get; set; }

		public Printer Printer { get; set; }

		/// <summary>
		/// The printer address when no Printer is given.
		/// </summary>
		public string PrinterAddress { get; set; }

		public JobReleaseTransactionType TransactionType { get; set; } = JobReleaseTransactionType.Normal;

		public class Job
		{
			public Guid JobId { get; set; }

			public JobOptions Options { get; set; }

			/// <summary>
			/// What the cloud's release record holds for the job: the finishing chosen at the printer,
			/// the job's PDL and where its data is downloaded from.
			/// </summary>
			public FinalFinishingOptions FinalFinishing { get; set; }

			public string JobPdl { get; set; }

			public string DownloadUrl { get; set; }
		}
	}
}
