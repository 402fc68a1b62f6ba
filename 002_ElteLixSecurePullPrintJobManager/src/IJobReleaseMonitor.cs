using Evritro.Mps.SecurePullPrint.Interfaces;
using System;

namespace ElteLix.SecurePullPrint.JobManager
{
	/// <summary>
	/// Tracks release progress keyed by release id and reports it through JobReleasePulseRaised.
	/// </summary>
	public interface IJobReleaseMonitor
	{
        event EventHandler<JobReleasePulseEventArgs> JobReleasePulseRaised;
        
        /// <summary>
        /// Starts tracking for one release id; StopMonitoring ends it for the same id.
        /// </summary>
        void StartMonitoring(Guid jobReleaseId);

        void StopMonitoring(Guid jobReleaseId);

		// Update function by releaser that would mark current job being release against the batch release in monitor
		void UpdateJobRelease(Guid jobReleaseId, Guid jobIdInProgress);
	}
}
