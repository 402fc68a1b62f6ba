using System;
using System.Globalization;
using System.Net;
using System.Net.Http;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// Wraps the channel calls made on this thread until disposed: adds If-Modified-Since and any
    /// request changes, and records the status code and headers of the last answer (also when the
    /// call threw, e.g. on 304 Not Modified). Contexts nest; disposing restores the outer one.
    /// </summary>
    public sealed class ChannelOperationContext : IDisposable
    {
        /// <summary>
        /// Header with which the cloud tells when the customer settings last changed.
        /// </summary>
        public const string SettingsLastModifiedHeader = "X-EVRITRO-SETTINGS-LAST-MODIFIED";

        [ThreadStatic]
        private static ChannelOperationContext _current;

        private readonly ChannelOperationContext _outer;

        public ChannelOperationContext()
        {
            _outer = _current;
            _current = this;
        }

        public static ChannelOperationContext Current => _current;

        /// <summary>
        /// Sent as If-Modified-Since when set.
        /// </summary>
        public DateTime? IfModifiedSince { get; set; }

        public Action<HttpRequestMessage> BeforeSendingRequest { get; set; }

        public event Action<ChannelResponse> AfterReceivingResponse;

        /// <summary>
        /// Null until an answer arrived.
        /// </summary>
        public HttpStatusCode? StatusCode { get; private set; }

        public WebHeaderCollection ResponseHeaders { get; private set; }

        public DateTime? SettingsLastModified =>
            DateTime.TryParse(ResponseHeaders?[SettingsLastModifiedHeader], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)
                ? utc
                : (DateTime?)null;

        internal void PrepareRequest(HttpRequestMessage request)
        {
            if (IfModifiedSince.HasValue)
            {
                request.Headers.IfModifiedSince = DateTime.SpecifyKind(IfModifiedSince.Value, DateTimeKind.Utc);
            }

            BeforeSendingRequest?.Invoke(request);
        }

        internal void ResponseReceived(HttpWebResponse response)
        {
            StatusCode = response.StatusCode;
            ResponseHeaders = response.Headers;
            AfterReceivingResponse?.Invoke(new ChannelResponse(response.StatusCode, response.Headers));
        }

        public void Dispose()
        {
            if (_current == this)
            {
                _current = _outer;
            }
        }
    }
}
