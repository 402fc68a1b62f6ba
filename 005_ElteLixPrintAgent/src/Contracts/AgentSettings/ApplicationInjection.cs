/*
 * Agent settings holding an Enabled switch with its exclusion and inclusion string lists.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class ApplicationInjection
    {
        public bool Enabled { get; set; }

        public string[] Exclusions { get; set; }

        public string[] Inclusions { get; set; }
    }
}
