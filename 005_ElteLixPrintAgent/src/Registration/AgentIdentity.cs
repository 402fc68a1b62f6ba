using System.Text;
using ElteLix.PrintAgent.Communication;
using CustomerKey = ElteLix.SecurePullPrint.Service.CustomerKey;

namespace ElteLix.PrintAgent.Registration
{
    /// <summary>
    /// Who the agent is to its server: the customer of its key and the machine's guid.
    /// </summary>
    public class AgentIdentity : IAgentIdentity
    {
        private readonly CustomerKey _customerKey;

        public AgentIdentity(CustomerKey customerKey)
        {
            _customerKey = customerKey;
        }

        /// <summary>
        /// Null while the machine has no customer key.
        /// </summary>
        public static AgentIdentity Current
        {
            get
            {
                var customerKey = AgentRegistration.GetDefaultAgentRegistration().CustomerKey;
                return customerKey == null ? null : new AgentIdentity(customerKey);
            }
        }

        public string Customer => _customerKey?.Customer;

        public string AgentId => LocalConfig.Current.PrepareMachineGuid().ToString();

        public string AgentVersion => LocalConfig.Current.CurrentVersion?.ToString();

        public string ConsumerKey => _customerKey?.ConsumerCredentialsKey;

        public byte[] ConsumerSecret => _customerKey?.ConsumerCredentialsSecret == null ? null : Encoding.UTF8.GetBytes(_customerKey.ConsumerCredentialsSecret);

        public bool HasSitePassword => !string.IsNullOrEmpty(_customerKey?.SitePassword);
    }
}
