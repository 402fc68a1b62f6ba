namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// The Beacon server's answer to an agent report.
    /// </summary>
    public class ReportAgentResponse
    {
        /// <summary>
        /// An action the server asks for; null for none.
        /// </summary>
        public AgentAction Action { get; set; }

        public AgentDownload[] Downloads { get; set; }
    }
}
