/*
 * Carries the request id of a one-off log transfer asked for in the settings.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class RemoteLogTransfer
    {
        public string RequestId { get; set; }
    }
}
