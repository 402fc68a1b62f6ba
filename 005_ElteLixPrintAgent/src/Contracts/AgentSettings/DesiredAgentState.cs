/*
 * States the settings ask the agent to take; Enabled, zero, is the default.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public enum DesiredAgentState
    {
        Enabled = 0,
        Disabled,
        Uninstalled,
    }
}
