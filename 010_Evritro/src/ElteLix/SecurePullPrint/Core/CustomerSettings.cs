/*
 * Defines the customer settings read through data contract serialization, along with a helper that
 * parses enum text. Three enum settings are stored on the wire as strings and exposed through
 * typed properties. Those properties parse the string on every get and write value.ToString() on
 * every set. The authentication type is derived from the provider and the e-mail flag rather than
 * stored.
 */
namespace ElteLix.SecurePullPrint.Core
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class CustomerSettings
    {
        /// <summary>
        /// Carries no DataMember attribute, so the serializer neither writes nor reads it.
        /// </summary>
        [Obsolete]
        public string DeviceDiscoveryMaster { get; set; }

        [DataMember]
        public string UserPortalUrl { get; set; }

        [DataMember]
        public SecureReleaseSettings SecureReleaseSettings { get; set; }

        [DataMember]
        public Dictionary<string, string> FeatureFlags{ get; set; }

        [DataMember]
        public bool? MobileEnabled { get; set; }
    }

    [DataContract]
    public class SecureReleaseSettings
    {
        /// <summary>
        /// Tolerates bad input: a missing or unknown string yields default(ReleaseType) instead of
        /// throwing.
        /// </summary>
        public ReleaseType ReleaseTypes
        {
            get => EnumHelper.Parse<ReleaseType>(ReleaseTypeString, tolerateError: true);
            set => ReleaseTypeString = value.ToString();
        }

        /// <summary>
        /// Private, but serialized under the public name, so the wire carries enum text rather than
        /// a number.
        /// </summary>
        [DataMember(Name = "ReleaseTypes")]
        private string ReleaseTypeString { get; set; }

        [DataMember]
        public bool PinCodeEnabled { get; set; }

        public ReleaseOptions ReleaseOptions
        {
            // Has no tolerance, so a null or unknown stored string throws
            // InvalidOperationException on read; for example, a fresh object whose setter was
            // never called throws here.
            get => EnumHelper.Parse<ReleaseOptions>(ReleaseOptionsString);
            set => ReleaseOptionsString = value.ToString();
        }

        [DataMember(Name = "ReleaseOptions")]
        private string ReleaseOptionsString { get; set; }

        public JobStorageLocations JobStorageLocations
        {
            // Like ReleaseOptions, this throws when the stored string is missing or unrecognized.
            get =>
                EnumHelper.Parse<JobStorageLocations>(JobStorageLocationsString);
            set => JobStorageLocationsString = value.ToString();
        }

        [DataMember(Name = "JobStorageLocations")]
        private string JobStorageLocationsString { get; set; }

        [DataMember]
        public bool PrintServerDeliveryOnly { get; set; }

        [DataMember]
        public string JobLifetime { get; set; }

        [DataMember]
        public int JobReleasePulseIntervalSeconds { get; set; }

        [DataMember]
        public bool EmailAuthenticationEnabled { get; set; }

        [DataMember]
        public bool JobDataEncryptionDisabled { get; set; }

        [DataMember]
        public bool JobDataCompressionDisabled { get; set; }

        [DataMember]
        public bool JobNameEncryptionDisabled { get; set; }

        [DataMember]
        public bool CloudIppQueueCreationEnabled { get; set; }

        [DataMember]
        public string MobileRegistrationQrCodeVersion { get; set; }

        [DataMember]
        public AuthenticationProvider AuthenticationProvider { get; set; }

        /// <summary>
        /// Computed on each read and not serialized. For example, an Internal provider with
        /// EmailAuthenticationEnabled true gives Email, and with it false gives ActiveDirectory.
        /// OpenIdCustom gives OpenId, and any other provider gives Unknown.
        /// </summary>
        public AuthenticationType AuthenticationType
        {
            get
            {
                switch (this.AuthenticationProvider)
                {
                    case AuthenticationProvider.Internal:
                        return this.EmailAuthenticationEnabled ? AuthenticationType.Email : AuthenticationType.ActiveDirectory;
                    case AuthenticationProvider.OpenIdCustom:
                        return AuthenticationType.OpenId;
                    default:
                        return AuthenticationType.Unknown;
                }
            }
        }

        [DataMember]
        public string OpenIdCustomDiscoveryUrl { get; set; }

        [DataMember]
        public string OpenIdCustomClientId { get; set; }

        [DataMember]
        public string OpenIdCustomEncryptedClientSecret { get; set; }

        [DataMember]
        public bool CardRegistrationDisabled { get; set; }

        [DataMember]
        public string Theme { get; set; }

        [DataMember]
        public bool SecurePrintFailoverAllowed { get; set; }

        [DataMember]
        public bool StrictIppsDelivery { get; set; }

        [DataMember]
        public bool DelegatePrintEnabled { get; set; }

        [DataMember]
        public bool BillingAccountEnabled { get; set; }

        [DataMember]
        public bool DirectPrintCloudEnabled { get; set; }
    }

    public static class EnumHelper
    {
        /// <summary>
        /// Enum.TryParse is case-sensitive here, and it accepts numeric text as well as the
        /// comma-separated names that ToString produces for flag combinations, so strings written
        /// by the setters parse back. A null or failed parse either returns default(T) or throws
        /// InvalidOperationException, depending on tolerateError.
        /// </summary>
        public static T Parse<T>(string value, bool tolerateError = false)
            where T : struct
        {
            T result;
            if (Enum.TryParse<T>(value, out result))
            {
                return result;
            }
            else if (tolerateError)
            {
                return default;
            }
            else
            {
                throw new InvalidOperationException($"Enum {typeof(T)} Cannot parse '{value}'");
            }
        }
    }
}
