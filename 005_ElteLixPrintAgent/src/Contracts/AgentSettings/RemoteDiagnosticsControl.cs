namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class RemoteDiagnosticsControl
    {
        /// <summary>
        /// Null leaves the logging level unchanged.
        /// </summary>
        public LoggingLevel? ServiceLoggingLevel { get; set; }
    }
}
