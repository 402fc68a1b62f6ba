using System;
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// Location choice sent by the local UI; Id is nullable so a request can carry AutoDetect
	/// without naming a location.
	/// </summary>
	[DataContract]
	public class LocationInfoForLocalUi
	{
		/// <summary>
		/// Whether the client is requesting to auto-detect their location.
		/// </summary>
		[DataMember]
		public bool AutoDetect { get; set; }

		/// <summary>
		/// Id of the Location.
		/// </summary>
		[DataMember]
		public Guid? Id { get; set; }

		/// <summary>
		/// Whether this is the default location.
		/// </summary>
		[DataMember]
		public bool IsDefault { get; set; }

		/// <summary>
		/// Rules matched for the Location.
		/// </summary>
		[DataMember]
		public MatchedRuleForLocalUi[] MatchedRules { get; set; }

		/// <summary>
		/// Path of the tree nodes leading to the Id indicated.
		/// </summary>
		[DataMember]
		public string Path { get; set; }

		public override string ToString()
		{
			// Yields "{Id}({Path}) Auto: {AutoDetect}", with " (default)" added only when
			// IsDefault is true; a null Id prints as empty text.
			return string.Format("{0}({1}) Auto: {2}{3}", this.Id, this.Path, this.AutoDetect, this.IsDefault ? " (default)" : "");
		}
	}
}
