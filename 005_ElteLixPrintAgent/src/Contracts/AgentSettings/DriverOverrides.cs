/*
 * Three string lists, one for each page count source named in PageCountSourceGlobal.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class DriverOverrides
    {
        public string[] Heuristics { get; set; }

        public string[] PageCounter { get; set; }

        public string[] Windows { get; set; }
    }
}
