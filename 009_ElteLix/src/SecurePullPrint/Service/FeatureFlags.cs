using System.Runtime.Serialization;

using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// DataContract for responding to FeatureFlags enquiries
    /// </summary>
    [DataContract]
    public class FeatureFlags : IFeatureFlagsProvider
    {
        /// <summary>
        /// Gets or sets a value indicating whether SecurePullPrint feature is enabled.
        /// </summary>
        /// <value><c>true</c> if SecurePullPrintEnabled; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool SecurePullPrintEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether DirectPrint feature is enabled.
        /// </summary>
        /// <value><c>true</c> if DirectPrintEnabled; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool DirectPrintEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PolicyPrint feature is enabled.
        /// </summary>
        /// <value><c>true</c> if PolicyPrintEnabled; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool PolicyPrintEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Work From Home Mode is enabled.
        /// </summary>
        [DataMember]
        public bool WfhModeEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether serverless mode is enabled.
        /// </summary>
        [DataMember]
        public bool BlueprintServerlessMode { get; set; }
    }
}
