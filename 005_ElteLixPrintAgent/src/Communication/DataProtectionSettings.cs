using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Communication
{
    // SSP and SPP share this same model type across the REST API, so both components need to be built and updated together if there is a change
    [DataContract]
    public class DataProtectionSettings
    {
        /// <summary>
        /// Each property sets the protection for one user or job attribute. All of them are data
        /// members, so renaming one changes its serialized name on both sides of the shared
        /// contract.
        /// </summary>
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectUserName { get; set; }

        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectDomain { get; set; }

        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectDocumentName { get; set; }

        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectEmail { get; set; }

        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectFullName { get; set; }

        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectPhoneNumber { get; set; }

        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectPosition { get; set; }

        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectManager { get; set; }

        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectDepartment { get; set; }

        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectLocation { get; set; }
    }
}
