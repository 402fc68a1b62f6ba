namespace ElteLix.PrintAgent.Contracts
{
    public class Destination
    {
        public DestinationType Type { get; set; }

        public string Port { get; set; }

        public Network Network { get; set; }

        /// <summary>
        /// What the device answered over SNMP; null when nothing was collected.
        /// </summary>
        public SnmpInfo SNMP { get; set; }
    }
}
