/*
 * Wraps a JobMetaDataService in a WebServiceHostSlim bound to the given base URI. Start creates
 * and opens the host, Stop closes and drops it, and Dispose just calls Stop. A fresh host object
 * is built on each Start, so after a Stop the service can be started again.
 */
using System;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.WebHostSlim;

namespace ElteLix.SecurePullPrint.Service
{
    internal sealed class JobMetaDataServiceHost : IDisposable
    {
        private readonly JobMetaDataService _jobMetaDataService;

        private WebServiceHostSlim _serviceHost;

        public JobMetaDataServiceHost(JobMetaDataService jobMetaDataService, Uri serviceBaseUri)
        {
            _jobMetaDataService = jobMetaDataService;
            ServiceBaseUri = serviceBaseUri;
        }

        /// <summary>
        /// Returns the URL of the service
        /// </summary>
        public Uri ServiceBaseUri { get; }

        /// <summary>
        /// Start the service.
        /// </summary>
        public void Start()
        {
            _serviceHost = new WebServiceHostSlim(_jobMetaDataService, ServiceBaseUri);
            _serviceHost.Open();

            Logger.Log("[JobMetaDataServiceHost.Start] JobMetaDataServiceHost started at : {0}", ServiceBaseUri);
            // The console echo happens only when the process command line contains " /d" with its
            // leading space; the log entry above is written either way.
            if (Environment.CommandLine.Contains(" /d"))
            {
                Console.WriteLine("JobMetaDataServiceHost started at : {0}", ServiceBaseUri);
            }
        }

        /// <summary>
        /// Stop the service.
        /// </summary>
        public void Stop()
        {
            // Stop can be called before Start or more than once: the null-conditional skips a
            // missing host, and clearing the field makes a later Stop do nothing but log.
            _serviceHost?.Close();
            _serviceHost = null;
            Logger.Log("[JobMetaDataServiceHost.Stop] JobMetaDataServiceHost stopped");
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
