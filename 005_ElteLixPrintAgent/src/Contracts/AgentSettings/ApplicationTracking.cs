/*
 * Groups the injection settings and the document name mappings into one settings object.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class ApplicationTracking
    {
        public ApplicationInjection Injection { get; set; }

        public DocumentNameMappings DocumentNameMappings { get; set; }
    }
}
