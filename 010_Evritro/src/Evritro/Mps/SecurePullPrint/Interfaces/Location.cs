/*
 * Defines a serialized location node.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class Location
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Holds nested locations, which makes the type a tree.
        /// </summary>
        [DataMember]
        public Location[] Children { get; set; }

        /// <summary>
        /// Returns the name, or null when it is unset.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
