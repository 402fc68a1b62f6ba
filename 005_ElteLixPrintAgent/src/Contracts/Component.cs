/*
 * A named component with its version, both kept as plain strings.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public class Component
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }
}
