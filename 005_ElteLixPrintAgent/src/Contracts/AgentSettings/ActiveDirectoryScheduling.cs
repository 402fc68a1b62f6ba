/*
 * Agent settings holding two on/off switches: Enabled and MonitorDirectoryForAutomaticUpload.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class ActiveDirectoryScheduling
    {
        public bool Enabled { get; set; }

        public bool MonitorDirectoryForAutomaticUpload { get; set; }
    }
}
