/*
 * Data contracts read from the DataPrivacyRegions endpoint by GetDataPrivacyRegions and its async
 * counterpart. The response lists the available regions, each with its own data protection
 * settings, together with the region the deployment uses by default.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Communication
{
    [DataContract]
    public class DataPrivacyRegionForScout
    {
        [DataMember]
        public string RegionCode { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public bool OnPremiseOnly { get; set; }
        [DataMember]
        public bool IsDefault { get; set; }
        [DataMember]
        public DataProtectionSettings DataProtection { get; set; }
    }

    [DataContract]
    public class GetDataPrivacyRegionsResponse
    {
        [DataMember]
        public DataPrivacyRegionForScout[] Regions { get; set; }

        [DataMember]
        public string DeploymentDefaultRegion { get; set; }
    }
}
