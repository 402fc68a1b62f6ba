using System.Runtime.Serialization;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// DataContract for get data privacy regions response.
    /// </summary>
    [DataContract]
    public class GetDataPrivacyRegionsResponse : ResponseBase
    {
        /// <summary>
        /// Gets or sets the regions.
        /// </summary>
        /// <value>The regions.</value>
        [DataMember]
        public DataPrivacyRegionForScout[] Regions { get; set; }

        /// <summary>
        /// Gets or sets the default region.
        /// </summary>
        /// <value>The default region.</value>
        [DataMember]
        public string DeploymentDefaultRegion { get; set; }
    }
}
