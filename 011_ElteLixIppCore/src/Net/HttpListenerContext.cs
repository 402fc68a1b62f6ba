namespace ElteLix.IppCore.Net
{
    /// <summary>
    /// One request read by an <see cref="HttpConnection"/> and the response to write back.
    /// </summary>
    public sealed class HttpListenerContext
    {
        internal HttpListenerContext(HttpListenerRequest request, HttpListenerResponse response)
        {
            Request = request;
            Response = response;
        }

        public HttpListenerRequest Request { get; private set; }
        public HttpListenerResponse Response { get; private set; }
    }
}
