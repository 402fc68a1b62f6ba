/*
 * Settings logging levels, numbered in rising order from Error, zero, to Trace.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public enum LoggingLevel
    {
        Error = 0,
        Debug,
        Trace,
    }
}
