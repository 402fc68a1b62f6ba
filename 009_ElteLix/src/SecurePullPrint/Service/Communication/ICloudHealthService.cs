/*
 * Service contract exposing a single GET route that answers whether secure-print failover is used.
 */
using ElteLix.SecurePullPrint.Service.WebHostSlim;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    [ServiceContract]
    public interface ICloudHealthService
    {

        [WebInvoke(Method = "GET", UriTemplate = "state/useSecurePrintFailover?customerId={customerId}")]
        bool GetUseSecurePrintFailover();
    }
}
