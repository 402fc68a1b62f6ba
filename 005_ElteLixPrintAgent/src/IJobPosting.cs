/*
 * Posts a single job and returns its JobPosting.Status, or posts a batch with no result.
 */
using System.Collections.Generic;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent
{
    public interface IJobPosting
    {
        JobPosting.Status PostJob(Job job);
        void PostJobBatch(IEnumerable<Job> jobs);
    }
}
