namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Agent action response model.
    /// </summary>
    public class ReportAgentResponse
    {
        /// <summary>
        /// Gets or sets the action requested by the server api.
        /// </summary>
        public AgentAction ActionRequested { get; set; }
    }

    /// <summary>
    /// Agent action configuration model.
    /// </summary>
    public class AgentAction
    {
        /// <summary>
        /// Gets or sets the agent action name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the configuration json string.
        /// </summary>
        public string Configuration { get; set; }
    }
}
