/*
 * Operations of the client site service: a ping echo, job deletion, job release and push printing,
 * device discovery over a network range tagged with a ticket, and notifications of settings
 * changes and backoff.
 */
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using System;

namespace ElteLix.SecurePullPrint.Service
{
	public interface IClientSiteService
	{
		string Ping(string message);

		void DeleteJob(Guid jobId);

		void ReleaseJobs(JobReleaseRequest jobReleaseRequest);

		void PushPrint(PushPrintRequest request);

		void StartDeviceDiscovery(Guid ticket, string networkRange);

		void NotifySettingsChanged();

		void NotifyBackoff(string actionType, int delayUptoSeconds, int backoffMinutes, int percentage);
	}
}
