// Stand-in for the print cloud: the cloud-health route as the service's ICloudHealthService calls it.
using ElteLix.SecurePullPrint.Service.WebHostSlim;

namespace SecurePullPrint.Stubs.Cloud
{
    /// <summary>
    /// Server side of ICloudHealthService (whose client fills {customerId} from the machine identity).
    /// </summary>
    [ServiceContract]
    public interface ICloudHealthStandIn
    {
        [WebInvoke(Method = "GET", UriTemplate = "state/useSecurePrintFailover?customerId={customerId}", AllowAnonymous = true)]
        bool GetUseSecurePrintFailover(string customerId);
    }
}
