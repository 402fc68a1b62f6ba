namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    /// <summary>
    /// Which job fields are hashed or omitted before a job leaves the machine.
    /// </summary>
    public class InformationProtection
    {
        public ProtectionField[] Fields { get; set; }
    }
}
