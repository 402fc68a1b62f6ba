/*
 * Queue description returned by GetPrintQueueInfo. QueueType can be compared with the SecureDirect
 * constant declared here.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Communication
{
    [DataContract]
    public class PrintQueueInfo
    {
        public const string QueueTypeSecureDirect = "SecureDirect";

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string QueueType { get; set; }
    }
}
