/*
 * Describes one node of a location tree; Children holds nodes of the same type, so the tree
 * serializes recursively.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    [DataContract]
    public class LocationForLocalUi
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public LocationForLocalUi[] Children { get; set; }
    }
}
