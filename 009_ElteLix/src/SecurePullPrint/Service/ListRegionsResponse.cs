using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// DataContract for list regions response.
    /// </summary>
    [DataContract]
    public class ListRegionsResponse : ResponseBase
    {
        /// <summary>
        /// Gets or sets the regions.
        /// </summary>
        /// <value>The regions.</value>
        [DataMember]
        public string[] Regions { get; set; }
        /// <summary>
        /// Gets or sets the current region.
        /// </summary>
        /// <value>The region.</value>
        [DataMember]
        public string CurrentRegion { get; set; }
    }
}
