using System;
using System.Collections.Generic;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// While one is open on a thread, BeaconServiceClient.PostJob collects the jobs instead of
    /// sending them; EndBatching hands them out for one PostJobBatch.
    /// </summary>
    public sealed class ChannelBatchingContext : IDisposable
    {
        [ThreadStatic]
        private static ChannelBatchingContext _current;

        private readonly ChannelBatchingContext _outer;
        private readonly List<Job> _jobs = new List<Job>();

        public ChannelBatchingContext()
        {
            _outer = _current;
            _current = this;
        }

        public static ChannelBatchingContext Current => _current;

        internal void Add(Job job)
        {
            _jobs.Add(job);
        }

        /// <summary>
        /// Ends collecting on this thread and returns what was collected.
        /// </summary>
        public JobBatch EndBatching()
        {
            Dispose();
            return new JobBatch(_jobs.ToArray());
        }

        public void Dispose()
        {
            if (_current == this)
            {
                _current = _outer;
            }
        }
    }
}
