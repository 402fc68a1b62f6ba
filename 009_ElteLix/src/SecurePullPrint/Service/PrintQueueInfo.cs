using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// A print queue as the local service reports it.
    /// </summary>
    [DataContract]
    public class PrintQueueInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string QueueType { get; set; }
    }
}
