/*
 * Holds the device monitoring mode from the settings as free text.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class DeviceMonitoring
    {
        public string Mode { get; set; }
    }
}
