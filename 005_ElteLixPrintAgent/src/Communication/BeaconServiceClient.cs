/*
 * Each call is forwarded to the IBeaconService channel given at construction, and its answer is
 * returned unchanged. PostJob looks for a ChannelBatchingContext on the calling thread. Inside
 * one, the job is only added to it; otherwise it is posted at once. PostJobBatch later sends a
 * collected array in a single call.
 */
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;
using CustomerKey = ElteLix.SecurePullPrint.Service.CustomerKey;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// The Beacon server client the agent uses: the channel's calls, with PostJob collected
    /// instead of sent inside a ChannelBatchingContext.
    /// </summary>
    public class BeaconServiceClient
    {
        private readonly IBeaconService _channel;

        public BeaconServiceClient(IBeaconService channel)
        {
            _channel = channel;
        }

        public Settings GetSettings()
        {
            return _channel.GetSettings();
        }

        public ReportAgentResponse ReportAgent(Agent agent)
        {
            return _channel.ReportAgent(agent);
        }

        public void PostJob(Job job)
        {
            // Current is thread-static, so a context opened on another thread does not affect this
            // call.
            var batching = ChannelBatchingContext.Current;
            if (batching != null)
            {
                batching.Add(job);
                return;
            }

            _channel.PostJob(job);
        }

        public void PostJobBatch(JobBatch batch)
        {
            // Jobs becomes null once the batch is disposed, so the batch must be posted before it
            // is disposed.
            Logger.Log("[BeaconServiceClient.PostJobBatch] Posting {0} job(s)", batch.Jobs.Length);
            _channel.PostJobBatch(batch.Jobs);
        }

        public CustomerKey RegisterAgent(CustomerKey customerKey)
        {
            return _channel.RegisterAgent(customerKey);
        }

        public PublicApi[] GetPublicApis()
        {
            return _channel.GetPublicApis();
        }
    }
}
