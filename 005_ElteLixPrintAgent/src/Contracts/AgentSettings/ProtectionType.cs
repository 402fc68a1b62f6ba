/*
 * How a protected job field is treated; None, zero, is the default.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public enum ProtectionType
    {
        None = 0,
        Hashed,
        Omitted,
    }
}
