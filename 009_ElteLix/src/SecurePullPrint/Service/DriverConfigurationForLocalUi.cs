using System;
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// A driver configuration as listed to the local UI; customer-specific ones are not Readonly.
    /// </summary>
    [DataContract]
    public class DriverConfigurationForLocalUi
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool Readonly { get; set; }
    }
}
