/*
 * Carries a message code with parameters and texts for different audiences.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Uses the same contract namespace as JobReleaseStatusUpdate, which embeds it.
    /// </summary>
    [DataContract(
        Namespace = "http://schemas.example/secure-pull-print")]
    public class LocalizedMessage
    {
        [DataMember]
        public string Context { get; set; }

        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public Dictionary<string, string> Parameters { get; set; }

        [DataMember]
        public string UserMessage { get; set; }

        [DataMember]
        public string AdminMessage { get; set; }

        [DataMember]
        public string DeveloperMessage { get; set; }
    }
}
