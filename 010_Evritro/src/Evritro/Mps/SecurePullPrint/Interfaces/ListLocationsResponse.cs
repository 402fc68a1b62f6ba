/*
 * Wraps a location tree together with the time the list was updated.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ListLocationsResponse : IDateUpdated
    {
        [DataMember]
        public string DateUpdated { get; set; }

        [DataMember]
        public Location[] Locations { get; set; }
    }
}
