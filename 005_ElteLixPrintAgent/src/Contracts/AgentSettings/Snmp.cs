/*
 * SNMP query settings: on/off switch, port, community strings, retry count and a timeout in
 * milliseconds; JobParser.CollectSnmpInfo uses the switch, port and timeout.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class Snmp
    {
        public bool Enabled { get; set; }

        public int Port { get; set; }

        public string[] Communities { get; set; }

        public int Retries { get; set; }

        public int TimeoutInMilliseconds { get; set; }
    }
}
