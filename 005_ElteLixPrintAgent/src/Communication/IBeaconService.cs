using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using CustomerKey = ElteLix.SecurePullPrint.Service.CustomerKey;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// The Beacon server's routes, relative to LocalConfig.Current.ServerUrl. Calls are signed with
    /// the machine identity once it has one.
    /// </summary>
    [ServiceContract]
    public interface IBeaconService
    {
        /// <summary>
        /// Answers 304 Not Modified when the settings did not change since If-Modified-Since.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "printagent/settings")]
        Settings GetSettings();

        [WebInvoke(Method = "POST", UriTemplate = "printagent/agents")]
        ReportAgentResponse ReportAgent(Agent agent);

        [WebInvoke(Method = "POST", UriTemplate = "printagent/jobs")]
        void PostJob(Job job);

        [WebInvoke(Method = "POST", UriTemplate = "printagent/jobs/batch")]
        void PostJobBatch(Job[] jobs);

        /// <summary>
        /// Enrols the machine with the customer key the server issued; answers the key marked
        /// registered.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "printagent/registrations")]
        CustomerKey RegisterAgent(CustomerKey customerKey);

        [WebInvoke(Method = "GET", UriTemplate = "printagent/publicapis")]
        PublicApi[] GetPublicApis();
    }
}
