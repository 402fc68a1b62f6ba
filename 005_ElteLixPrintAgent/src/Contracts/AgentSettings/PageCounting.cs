/*
 * The global page count source, plus DriverOverrides, which starts as an empty object rather than
 * null.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class PageCounting
    {
        public PageCountSourceGlobal PageCountSourceGlobal { get; set; }

        public DriverOverrides DriverOverrides { get; set; } = new DriverOverrides();
    }
}
