using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// List of configurable queue options
    /// </summary>
    [DataContract]
    public class IppQueueConfiguration
    {
        /// <summary>
        /// List of configurable options
        /// </summary>
        [DataMember (Name="selectedOptions")]
        public Dictionary<string, string> SelectedOptions { get; set; }
    }
}
