using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent
{
    public interface IInformationProtectionManager
    {
        AgentSettings.InformationProtection GetInformationProtection(string regionCode);

        AgentSettings.InformationProtection ResolveInformationProtection(User user, bool mayTriggerUserLogin);
    }
}
