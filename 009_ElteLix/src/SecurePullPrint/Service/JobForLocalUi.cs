/*
 * Flattens one print job for the local UI into its identifier, submission time as text, document
 * name, contents, delegation details, cost and state.
 */
using System;
using System.Runtime.Serialization;

using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    [DataContract]
    public class JobForLocalUi
    {
        [DataMember]
        public System.Guid Identifier { get; set; }

        [DataMember]
        public string SubmittedTime { get; set; }

        [DataMember]
        public string DocumentName { get; set; }

        [DataMember]
        public Contents Contents { get; set; }

        [DataMember]
        public DelegatePrintForLocalUi DelegatePrint { get; set; }

        [DataMember]
        public JobCostForLocalUi JobCost { get; set; }

        /// <summary>
        /// The state is a plain int, so its raw numeric value is what gets serialized.
        /// </summary>
        [DataMember]
        public int JobState { get; set; }
    }
}
