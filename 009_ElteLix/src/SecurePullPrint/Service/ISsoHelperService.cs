/*
 * SSO contracts: a client turning an auth-code URL and state into a code string, and a JSON GET
 * route returning auth data for a state.
 */
using ElteLix.SecurePullPrint.Service.WebHostSlim;

namespace ElteLix.SecurePullPrint.Service
{
    public interface ISsoHelperClient
    {
        string GetAuthCode(string authCodeUrl, string state);
    }

    [ServiceContract]
    public interface ISsoHelperService
    {
        [WebInvoke(Method = "GET", UriTemplate = "?state={state}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SsoAuthCode GetAuthData(string state);
    }
}
