/*
 * Three string settings, reached through JobTracking.Workstation.Injection in the settings.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class Injection
    {
        public string GlobalOptions { get; set; }

        public string HookFlags { get; set; }

        public string HookFlagsIPP { get; set; }
    }
}
