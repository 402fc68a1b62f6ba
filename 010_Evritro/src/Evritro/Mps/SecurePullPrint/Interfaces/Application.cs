namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The application a job was printed from.
    /// </summary>
    [DataContract]
    public class Application
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
