/*
 * Kinds of print agent; LocalConfig.PrintAgentType always reports Mac.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public enum PrintAgentType
    {
        Core,
        Windows,
        Mac,
        Jalvitor
    }
}
