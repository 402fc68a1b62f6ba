/*
 * Where page counts come from by default; explicit numbers fix each value, UseHeuristics being
 * zero.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public enum PageCountSourceGlobal
    {
        UseHeuristics = 0,
        UsePageCounter = 1,
        UseWindows = 2,
    }
}
