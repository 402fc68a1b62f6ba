/*
 * Contract object that carries the name of one agent action.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public class AgentAction
    {
        public string Name { get; set; }
    }
}
