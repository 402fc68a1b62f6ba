using System.Net;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// What a channel call got back, as ChannelOperationContext.AfterReceivingResponse hands it out.
    /// </summary>
    public class ChannelResponse
    {
        public ChannelResponse(HttpStatusCode statusCode, WebHeaderCollection headers)
        {
            StatusCode = statusCode;
            Headers = headers;
        }

        public HttpStatusCode StatusCode { get; }

        public WebHeaderCollection Headers { get; }
    }
}
