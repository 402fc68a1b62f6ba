/*
 * One node in a location tree returned by GetLocationsAsync. Each node may hold nested child
 * locations.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Communication
{
    [DataContract]
    public class Location
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public Location[] Children { get; set; }
    }
}
