/*
 * Read-only agent identity: customer, agent id, version, consumer key and the consumer secret as
 * raw bytes.
 */
namespace ElteLix.PrintAgent.Communication
{
    public interface IAgentIdentity
    {
        string Customer { get; }
        string AgentId { get; }
        string AgentVersion { get; }
        string ConsumerKey { get; }

        byte[] ConsumerSecret { get; }
    }
}
