using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// One kind of location rule (IpRange, Ssid, Gateway) and the values matched for it.
	/// </summary>
	[DataContract]
	public class MatchedRuleForLocalUi
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Value { get; set; }
	}
}
