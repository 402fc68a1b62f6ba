/*
 * Defines a serialized user and tests whether two users are the same.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class User : IUser
    {
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Omitted from the output when null, like the other optional members.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Domain { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Email { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool? IsLocal { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so it is not serialized.
        /// </summary>
        public string NormalizedDomain { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DesktopName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DesktopDomain { get; set; }

        /// <summary>
        /// A non-empty Id that matches the other user's Id, ignoring case, decides the result at
        /// once. Otherwise name and domain must both match, ignoring case. A null other user
        /// matches only when Name and Domain are both null.
        /// </summary>
        public bool IsSameUser(User other)
        {
            if (!string.IsNullOrEmpty(Id))
            {
                if (string.Equals(Id, other?.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return string.Equals(Name, other?.Name, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Domain, other?.Domain, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            // Produces "domain\name", with empty text standing in for a null part.
            return Domain + "\\" + Name;
        }
    }
}
