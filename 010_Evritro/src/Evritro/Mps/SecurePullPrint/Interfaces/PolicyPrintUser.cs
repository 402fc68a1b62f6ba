/*
 * Identifies a print user by name, domain and groups, with an optional reference and access token.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Runtime.Serialization;

    [DataContract]
    public class PolicyPrintUser
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Domain { get; set; }

        /// <summary>
        /// Omitted from the output when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string UserReferenceId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserAccessToken { get; set; }

        [DataMember]
        public string[] Groups { get; set; }

        /// <summary>
        /// Produces "name@domain [g1,g2]", and shows "&lt;null&gt;" when the groups array is
        /// missing.
        /// </summary>
        public override string ToString()
        {
            var groups = Groups == null ? "<null>" : string.Join(",", Groups);
            return Name + "@" + Domain + " [" + groups + "]";
        }
    }
}
