/*
 * Gets information protection settings for a region code, or resolves them for a user, with a flag
 * saying whether that may trigger a user login.
 */
using ElteLix.PrintAgent.Contracts;
using AgentSettings = ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent
{
    public interface IInformationProtectionManager
    {
        AgentSettings.InformationProtection GetInformationProtection(string regionCode);

        AgentSettings.InformationProtection ResolveInformationProtection(User user, bool mayTriggerUserLogin);
    }
}
