/*
 * Data contract carrying customer, machine and site identifiers together with a private RSA key,
 * all as public string fields.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract]
    public class SecureKey
    {
        [DataMember]
        public string CustomerId;
        [DataMember]
        public string MachineId;
        [DataMember]
        public string SiteKey;
        [DataMember]
        public string PrivateRsaKey;
    }
}
