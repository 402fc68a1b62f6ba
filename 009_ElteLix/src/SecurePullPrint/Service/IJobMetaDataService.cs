/*
 * HTTP contract for posting job metadata as a raw stream and raw job data as a request object,
 * both keyed by a jobId string from the route, both anonymous and answering in JSON.
 */
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using System;
using System.IO;

namespace ElteLix.SecurePullPrint.Service
{
	[ServiceContract]
	public interface IJobMetaDataService
	{
		[WebInvoke(Method = "POST", UriTemplate = "JobMetaData/{jobId}", ResponseFormat = WebMessageFormat.Json, AllowAnonymous = true)]
		void UpdateJobMetaData(string jobId, Stream jobMetaStream);

		[WebInvoke(Method = "POST", UriTemplate = "JobRawData/{jobId}", ResponseFormat = WebMessageFormat.Json, AllowAnonymous = true)]
		void UpdateJobRawData(string jobId, UpdateJobRawDataRequest request);
	}
}
