using System;
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// A print driver as listed to the local UI (PrintDriver/Drivers); IsCloud tells a cloud
    /// driver from one installed locally.
    /// </summary>
    [DataContract]
    public class DriverInfoForLocalUi
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Manufacturer { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public DriverConfigurationForLocalUi[] Configurations { get; set; }

        [DataMember]
        public bool IsCloud { get; set; }
    }
}
