/*
 * Data contracts for delegate printing: users named by id and display name, an
 * automatic-delegation switch with its user list, and request and response shapes that set or
 * fetch, per job Guid, the owner's display name and the users a job is delegated to.
 */
using System;
using System.Runtime.Serialization;

namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    [DataContract]
    public class DelegatePrintUser
    {
        [DataMember]
        public string UserId { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
    }

    [DataContract]
    public class AutoDelegate
    {
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public DelegatePrintUser[] Users { get; set; }
    }

    [DataContract]
    public class DelegatePrint
    {
        [DataMember]
        public string OwnerDisplayName { get; set; }
    }

    [DataContract]
    public class SetJobDelegatesRequest
    {
        [DataMember]
        public JobDelegate[] Delegates { get; set; }
    }

    [DataContract]
    public class GetJobDelegatesRequest
    {
        /// <summary>
        /// Jobs are named only by Guid here; each JobDelegate returned carries its own JobId, so
        /// results can be matched by id.
        /// </summary>
        [DataMember]
        public Guid[] JobIds { get; set; }
    }

    [DataContract]
    public class GetJobDelegatesResponse
    {
        [DataMember]
        public JobDelegate[] Delegates { get; set; }
    }

    [DataContract]
    public class JobDelegate
    {
        [DataMember]
        public Guid JobId { get; set; }
        [DataMember]
        public string OwnerDisplayName { get; set; }
        [DataMember]
        public DelegatePrintUser[] DelegateTo { get; set; }
    }
}
