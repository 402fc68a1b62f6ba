/*
 * Job tracking part of the settings: three boolean flags, false unless set, and nested
 * PageCounting and Workstation objects, which nothing here creates.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class JobTracking
    {
        public bool IncludeDiagnosticDetail { get; set; }

        public bool DisableDirectReporting { get; set; }

        public bool UserLookup { get; set; }

        public PageCounting PageCounting { get; set; }

        public Workstation Workstation { get; set; }
    }
}
