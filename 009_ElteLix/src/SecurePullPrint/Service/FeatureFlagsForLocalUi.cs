using System.Runtime.Serialization;

using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// DataContract for responding to FeatureFlags enquiries on the localUI.
    /// </summary>
    [DataContract]
    public class FeatureFlagsForLocalUi : FeatureFlags
    {
        /// <summary>
		/// Gets or sets a value indicating whether mobile is enabled.
		/// </summary>
		/// <value><c>true</c> if mobile enabled; otherwise, <c>false</c>.</value>
		[DataMember]
		public bool MobileEnabled { get; set; }
    }
}
