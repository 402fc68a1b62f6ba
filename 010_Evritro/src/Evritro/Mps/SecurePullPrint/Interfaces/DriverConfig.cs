namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// One stored configuration of a print driver.
    /// </summary>
    [DataContract]
    public class DriverConfig
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string ChecksumSHA256 { get; set; }

        /// <summary>
        /// False for a shared, built-in configuration.
        /// </summary>
        [DataMember]
        public bool IsCustomerSpecific { get; set; }
    }
}
