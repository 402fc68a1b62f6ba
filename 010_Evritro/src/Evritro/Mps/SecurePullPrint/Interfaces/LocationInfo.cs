/*
 * Describes a selected location and the rules it matched.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class LocationInfo
    {
        [DataMember]
        public bool AutoDetect { get; set; }

        [DataMember]
        public Guid? Id { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public LocationConfiguration MatchedRules { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// For example, an Id of null with Name "Office", AutoDetect true and IsDefault true gives
        /// "(Office) Auto: True (default)".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}({1}) Auto: {2}{3}", Id, Name, AutoDetect, IsDefault ? " (default)" : "");
        }
    }
}
