using System.Net.Http;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// Hands out HttpClients meant for one call or a few; the caller disposes them.
    /// </summary>
    public interface IShortLivedHttpClientFactory
    {
        HttpClient CreateHttpClient();
    }
}
