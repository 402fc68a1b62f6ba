namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class DocumentNameMapping
    {
        /// <summary>
        /// Regular expression matched against the document name, ignoring case.
        /// </summary>
        public string Pattern { get; set; }

        /// <summary>
        /// The application a matching document is reported under.
        /// </summary>
        public string Application { get; set; }
    }
}
