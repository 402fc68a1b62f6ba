namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A print driver as listed by the cloud or found on this machine.
    /// </summary>
    [DataContract]
    public class DriverInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string Manufacturer { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string ChecksumSHA256 { get; set; }

        /// <summary>
        /// Driver model, e.g. "V3".
        /// </summary>
        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public DriverConfig[] Configurations { get; set; }
    }
}
