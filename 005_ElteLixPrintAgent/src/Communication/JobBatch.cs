using System;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// The jobs a ChannelBatchingContext collected, posted together with PostJobBatch.
    /// </summary>
    public sealed class JobBatch : IDisposable
    {
        public JobBatch(Job[] jobs)
        {
            Jobs = jobs;
        }

        public Job[] Jobs { get; private set; }

        public void Dispose()
        {
            Jobs = null;
        }
    }
}
