using System.Runtime.Serialization;

using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// This object is used for property binding between the LocalUi code that
    /// displays the users print jobs.
    /// </summary>
    [DataContract]
    public class DelegatePrintForLocalUi : DelegatePrint
    {
        /// <summary>
        /// Has no DataMember, so it is computed on each side and never serialized.
        /// </summary>
        public bool IsDelegatedJob
        {
            // A job counts as delegated only when OwnerDisplayName holds text; both null and empty
            // mean the user's own job.
            get { return !string.IsNullOrEmpty(OwnerDisplayName); }
        }

        [DataMember]
        public DelegatePrintUser[] DelegateTo { get; set; }
    }
}
