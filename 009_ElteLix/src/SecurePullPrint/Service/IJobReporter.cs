/*
 * Contract for reporting one job with its finishing options, target printer address, reprint flag
 * and release transaction type.
 */
using System.Net.Http;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core.Common;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;

namespace ElteLix.SecurePullPrint.Service
{
	public interface IJobReporter
	{
		void ReportJob(Job job, FinishingOptions finishingOptions, string printerAddress, bool isReprint, JobReleaseTransactionType transactionType);
	}
}
