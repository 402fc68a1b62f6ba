/*
 * Data contract for one extra asset value: the key it came from, the full name of its runtime
 * type, and its serialized text, all required members.
 */
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation
{
    [DataContract]
    public class CustomProperty : BaseDataContract
    {
        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        [DataMember(IsRequired = true)]
        public string Type { get; set; }

        [DataMember(IsRequired = true)]
        public string Value { get; set; }
    }
}
