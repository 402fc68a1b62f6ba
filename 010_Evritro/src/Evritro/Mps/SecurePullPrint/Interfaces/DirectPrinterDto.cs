namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The device part of a direct printer: how it is named and reached.
    /// </summary>
    [DataContract]
    public class DirectPrinterDto
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string Uri { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string MakeAndModel { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        /// <summary>
        /// A printer at a work-from-home location rather than one managed at a site.
        /// </summary>
        [DataMember]
        public bool IsWfh { get; set; }
    }
}
