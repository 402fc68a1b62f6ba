using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation
{
    /// <summary>
    /// SNMP connection settings. Community and Port are both required, so serialized data must
    /// carry both of them even when the port is 0.
    /// </summary>
    [DataContract]
    public class SnmpSettings : BaseDataContract
    {
        /// <summary>
        /// Gets or sets the SNMP community string.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Community { get; set; }

        /// <summary>
        /// Gets or sets the port to use when communicating with SNMP enabled devices.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Port { get; set; }
    }
}
