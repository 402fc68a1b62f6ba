using System;

namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    /// <summary>
    /// The agent settings the Beacon server hands out (kept in Settings.cache as JSON).
    /// </summary>
    public class Settings
    {
        public string SchemaVersion { get; set; }

        public DateTime DateSettingsUpdated { get; set; }

        public DesiredAgentState DesiredAgentState { get; set; }

        public JobTracking JobTracking { get; set; }

        public ApplicationTracking ApplicationTracking { get; set; }

        public string NormalizationRules { get; set; }

        public Snmp SNMP { get; set; }

        public DeviceMonitoring DeviceMonitoring { get; set; }

        public InformationProtection InformationProtection { get; set; }

        public FeatureSwitch PortCorrectionTool { get; set; }

        public string ActiveDirectorySettings { get; set; }

        public ActiveDirectoryScheduling ActiveDirectoryScheduling { get; set; }

        /// <summary>
        /// A one-off request; SettingsManager clears it when it runs the action.
        /// </summary>
        public RemoteLogTransfer RemoteLogTransfer { get; set; }

        public RemoteDiagnosticsControl RemoteDiagnosticsControl { get; set; }

        public FeatureSwitch SecurePullPrint { get; set; }

        public FeatureSwitch DirectPrint { get; set; }

        public FeatureSwitch PolicyPrint { get; set; }
    }
}
