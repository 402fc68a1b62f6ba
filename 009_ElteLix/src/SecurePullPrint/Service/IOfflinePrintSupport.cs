using System;
using System.Collections.Generic;
using System.Linq;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.JobManager;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// User name and domain arrive split. Pass the domain separately even when empty, never joined
    /// into userName. The returned id is nullable, so callers must handle a missing backup job.
    /// </summary>
    public interface IOfflinePrintSupport
    {
        /// <summary>Re-queues a print job for re-submission to the cloud service</summary>
        /// <param name="jobId">Cloud job ID</param>
        /// <param name="userName">username of job (without domain part)</param>
        /// <param name="userDomain">domain of job (may be empty)</param>
        /// <param name="jobName">Name of job</param>
        /// <param name="jobFile">Data to re-send to cloud service</param>
        /// <param name="printerName">printer real name</param>
        /// <param name="markOffline">true to flag the job as offline-only</param>
        /// <param name="attributes">additional attributes from IPP</param>
        /// <returns>ID of new backup job</returns>
        Guid? BackupCloudIppJob(string jobId, string userName, string userDomain, string jobName, string jobFile, string printerName, bool markOffline, IDictionary<string, string> attributes);
    }
}
