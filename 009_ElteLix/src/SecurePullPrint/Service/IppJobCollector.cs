/*
 * Receives jobs from the local IPP server and turns each one into a job record for the job
 * manager. The job ID comes from a GUID tag in the job name and the user from the IPP user names.
 * The IPP attributes are parsed again and kept both as options and as a Base64 copy.
 */
using ElteLix.IppCore;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using System;
using System.Text.RegularExpressions;
using ElteLix.SecurePullPrint.JobManager.JobStore;

namespace ElteLix.SecurePullPrint.Service
{
    internal class IppJobCollector: ElteLix.IppCore.IJobReleaser
    {
        private readonly IJobManager _jobManager;

        public IppJobCollector(IJobManager jobManager)
        {
            _jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
        }

        public void ReleaseJob(IppJobObject ippJob)
        {
            Logger.Log($"[IppJobCollector.ReleaseJob] Job arrived from local ipp server.");
            var jobInfo = ippJob.JobInfo;
            var jobName = jobInfo.JobName ?? "";
            // Matches a name that ends in JobGuid={id}, with literal braces; for "Report
            // JobGuid={id}" only the id is parsed, while an untagged name is tried as a GUID as a
            // whole.
            var guidMatch = Regex.Match(jobName, "JobGuid={(.+)}$");
            if (guidMatch.Success)
            {
                jobName = guidMatch.Groups[1].Value;
            }

            if (!Guid.TryParse(jobName, out var jobid))
            {
                Logger.Log("[IppJobCollector.ReleaseJob] Job not tagged, assign an empty job guid.");
                // Untagged jobs are still added, and all of them share Guid.Empty as their
                // identifier.
                jobid = Guid.Empty;
            }
            else
            {
                Logger.Log("[IppJobCollector.ReleaseJob] Job tagged as {0}.", jobid);
            }

            var extractedIppProperties = RepackIppAttributes(jobInfo.IppProperties);

            var job = new Evritro.Mps.SecurePullPrint.Interfaces.Job
            {
                Identifier = jobid,
                JobDataProvider = jobInfo.JobDataStorage as Evritro.Mps.SecurePullPrint.Interfaces.IJobDataProvider ?? 
                                  new InMemoryJobDataProvider(jobInfo.JobDataStorage.GetBytes()),
                User = ExtractUser(jobInfo),
                SubmittedTime = DateTime.UtcNow,
                DocumentName = string.IsNullOrEmpty(jobInfo.DocumentName) ? jobInfo.JobName : jobInfo.DocumentName,
                JobPdl = GetJobPdl(jobInfo),                
                IppAttributes = extractedIppProperties.HasValue ? extractedIppProperties.Value.Item2 : null,
                IppJobOptions = extractedIppProperties.HasValue ? extractedIppProperties.Value.Item1.ToIppJobOptions() : null
            };
            Logger.Log($"[IppJobCollector.ReleaseJob] Job data provider is {job.JobDataProvider}.");
            _jobManager.AddJobWithRawData(job);
        }

        private static Evritro.Mps.SecurePullPrint.Interfaces.User ExtractUser(JobInfo jobInfo)
        {
            var user = string.IsNullOrEmpty(jobInfo.AuthenticatedUsername) ? jobInfo.OriginatingUsername : jobInfo.AuthenticatedUsername;

            // The authenticated name is preferred; a name ending in $ is rejected, and the job
            // then carries no user.
            if (user?.EndsWith("$", StringComparison.Ordinal) == true)
            {
                Logger.LogError($"[IppJobCollector.ExtractUser] Ipp client sent incorrect user-name:'{user}'");
                user = null;
            }

            return string.IsNullOrEmpty(user) ? null : new Evritro.Mps.SecurePullPrint.Interfaces.User
            {
                Name = user
            };
        }

        private static string GetJobPdl(JobInfo jobInfo)
        {
            // Any format ending in pdf, in any letter case (for example application/pdf), maps to
            // "PDF"; every other format, or a missing one, gives null.
            if (jobInfo.DocumentFormat?.EndsWith("pdf", StringComparison.OrdinalIgnoreCase) != true)
            {
                return null; //unsupported for now
            }

            return "PDF";
        }

        private static (IppMessage, string)? RepackIppAttributes(string ippProperties)
        {
            if (string.IsNullOrEmpty(ippProperties))
            {
                return null;
            }

            try
            {
                // The message is parsed and then serialized back to bytes, so the Base64 copy
                // holds the parser's output rather than the input string.
                var ippMessage = IppMessage.Unpack(ippProperties);
                Logger.LogVerbose(ippMessage.Dump());
                var ippAttrs = Convert.ToBase64String(ippMessage.GetBytes());
                return (ippMessage, ippAttrs);
            }
            catch (Exception e)
            {
                // Errors are logged and turned into null, so a bad attribute string never blocks
                // the job.
                Logger.LogError("[IppJobCollector.RepackIppAttributes] Return null on exception: " + e.Message);
                return null;
            }
        }
    }
}
