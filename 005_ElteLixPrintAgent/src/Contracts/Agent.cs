/*
 * A plain data object whose settable properties describe the machine, the agent build and its
 * status for ReportAgent. Both Set methods only assign the matching nullable time, and null clears
 * it.
 */
using System;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// The machine's agent as reported to the Beacon server.
    /// </summary>
    public class Agent
    {
        public string MachineName { get; set; }

        public Guid MachineGuid { get; set; }

        public string OperatingSystem { get; set; }

        public string IPAddress { get; set; }

        public string MacAddress { get; set; }

        public PrintAgentType AgentType { get; set; }

        public string AgentVersion { get; set; }

        public string DeploymentType { get; set; }

        public string Customer { get; set; }

        public string Domain { get; set; }

        public string Status { get; set; }

        public bool SecurePullPrint { get; set; }

        public Component[] Components { get; set; }

        public JalvitorEnvironment JalvitorEnvironment { get; set; }

        public string DeviceCollectionRulesVersion { get; set; }

        public DateTime? LastJobTime { get; set; }

        public DateTime? SettingsUpdatedTime { get; set; }

        public void SetLastJobTime(DateTime? time)
        {
            LastJobTime = time;
        }

        public void SetSettingsUpdatedTime(DateTime? time)
        {
            SettingsUpdatedTime = time;
        }
    }
}
