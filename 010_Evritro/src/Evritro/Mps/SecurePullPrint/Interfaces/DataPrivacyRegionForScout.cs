/*
 * Data contracts for data privacy regions: a region with code, display text, an on-premise-only
 * flag, a default flag and nested protection settings, plus a user's region with a fallback code.
 * DataProtectionSettings holds one DataProtectionLevel for each of ten user or document fields.
 */
using System.Runtime.Serialization;

namespace Evritro.Mps.SecurePullPrint.Interfaces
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

    /// <summary>
    /// A plain bool, so a region whose data lacks this member reads as false, not unknown.
    /// </summary>
    [DataMember]
    public bool OnPremiseOnly { get; set; }

    [DataMember]
    public bool IsDefault { get; set; }

    /// <summary>
    /// Left null when the member is missing from the incoming data, so readers must check it before
    /// reading any level.
    /// </summary>
    [DataMember]
    public DataProtectionSettings DataProtection { get; set; }
  }

  [DataContract]
  public class DataProtectionSettings
  {
    [DataMember]
    public DataProtectionLevel ProtectUserName { get; set; }

    [DataMember]
    public DataProtectionLevel ProtectDomain { get; set; }

    [DataMember]
    public DataProtectionLevel ProtectDocumentName { get; set; }

    [DataMember]
    public DataProtectionLevel ProtectEmail { get; set; }

    [DataMember]
    public DataProtectionLevel ProtectFullName { get; set; }

    [DataMember]
    public DataProtectionLevel ProtectPhoneNumber { get; set; }

    [DataMember]
    public DataProtectionLevel ProtectPosition { get; set; }

    [DataMember]
    public DataProtectionLevel ProtectManager { get; set; }

    [DataMember]
    public DataProtectionLevel ProtectDepartment { get; set; }

    [DataMember]
    public DataProtectionLevel ProtectLocation { get; set; }
  }

  [DataContract]
  public class UserDataPrivacyRegion
  {
    [DataMember]
    public string RegionCode { get; set; }

    [DataMember]
    public string FallbackRegionCode { get; set; }
  }
}
