/*
 * Wraps the Injection settings found under job tracking.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class Workstation
    {
        public Injection Injection { get; set; }
    }
}
