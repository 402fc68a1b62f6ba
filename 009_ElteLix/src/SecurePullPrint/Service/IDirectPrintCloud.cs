using System;
using System.Threading.Tasks;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// Releases a job on a Direct Print printer through the Cloud service.
	/// </summary>
	interface IDirectPrintCloud
	{
		bool IsPrinterReachable(string address, TimeSpan timeout);
		Task<DirectPrintCloudReleaseResult> ReleaseJobViaCloudAsync(Job job);
	}
}
