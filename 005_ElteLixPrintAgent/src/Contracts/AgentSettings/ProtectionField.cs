namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class ProtectionField
    {
        /// <summary>
        /// Dotted property path in the job, e.g. "User.Name"; matched ignoring case.
        /// </summary>
        public string Field { get; set; }

        public ProtectionType Type { get; set; }
    }
}
