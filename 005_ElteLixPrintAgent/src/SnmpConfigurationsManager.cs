/*
 * Keeps one process-wide SNMP configuration that starts from a clone of the default and is
 * replaced whole by RefreshSettings. RefreshSettings turns each community in the agent settings
 * into one protocol configuration. It builds the new configuration completely before assigning it,
 * so readers of Configuration see either the previous object or the finished new one.
 */
using System.Linq;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// The SNMP configuration the device queries use, built from the SNMP section of the agent
    /// settings (one protocol configuration per community).
    /// </summary>
    public sealed class SnmpConfigurationsManager
    {
        public static SnmpConfigurationsManager Instance { get; } = new SnmpConfigurationsManager();

        private SnmpConfigurationsManager()
        {
            Configuration = AssetManagementConfiguration.Default.Clone();
        }

        public AssetManagementConfiguration Configuration { get; private set; }

        public void RefreshSettings()
        {
            var snmp = SettingsManager.Instance.Settings.SNMP;
            var configuration = AssetManagementConfiguration.Default.Clone();
            // A missing SNMP section or a null community list counts as zero communities, which
            // leaves the protocol configurations empty and logs 0.
            var communities = snmp?.Communities ?? new string[0];
            configuration.SnmpConfiguration.ProtocolConfigurations = new SnmpProtocolConfigurations(
                communities.Select(c => (ISnmpProtocolConfiguration)SnmpProtocolConfiguration.GetConfigurationFromCommunity(c)));
            // Assigned only after the protocol configurations are set, so no reader sees a
            // half-filled configuration.
            Configuration = configuration;
            Logger.Log("[SnmpConfigurationsManager.RefreshSettings] {0} SNMP community configuration(s)", communities.Length);
        }
    }
}
