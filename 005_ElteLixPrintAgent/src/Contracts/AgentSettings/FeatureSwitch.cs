/*
 * An on/off setting; ToString gives, for example, "Enabled=True" or "Enabled=False".
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    public class FeatureSwitch
    {
        public bool Enabled { get; set; }

        public override string ToString()
        {
            return "Enabled=" + Enabled;
        }
    }
}
