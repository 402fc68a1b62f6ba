/*
 * Carries customer id, agent id and version sent in the agent report call.
 */
namespace ElteLix.SecurePullPrint.Service 
{
    using System;

    public class ReportAgentRequest
    {
        public Guid CustomerId { get; set; }

        public Guid AgentId { get; set; }

        public string SecurePrintVersion { get; set; }
    }
}
