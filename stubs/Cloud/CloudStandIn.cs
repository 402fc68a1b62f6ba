// Stand-in for the print cloud the service talks to, which cannot be had here. On 127.0.0.1 at one
// port it serves:
//   /api/      the print cloud REST API (ISecurePrintCloudService; PublicApis "PrintScoutSrApi"),
//              hosted with the service's own WebServiceHostSlim; /api/locations answers
//              If-Modified-Since with 304 as the cloud does, /api/login/email a wrong e-mail or
//              PIN with 401;
//   /health/   cloud health (state/useSecurePrintFailover?customerId=);
//   /identity/ the identity server's token endpoint (PublicApis "identity-sts"), its login page
//              ({customerId}/login) and the sso-helper (identity/sso-helper, PublicApis "sso-helper").
// It keeps what it is sent in memory and answers from it.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using Newtonsoft.Json;

namespace SecurePullPrint.Stubs.Cloud
{
    public sealed class CloudStandIn : IDisposable
    {
        private readonly WebServiceHostSlim _apiHost;
        private readonly WebServiceHostSlim _healthHost;
        private HttpListener _rawListener;

        public CloudStandIn(int port, string customerId = null)
        {
            Port = port;
            Identity = new IdentityStandIn();
            Cloud = new SecurePrintCloud(Identity, customerId);
            Health = new CloudHealth();
            _apiHost = new WebServiceHostSlim(Cloud, ApiUri);
            _healthHost = new WebServiceHostSlim(Health, HealthUri);
        }

        public int Port { get; }
        public Uri ApiUri => new Uri($"http://127.0.0.1:{Port}/api/");
        public Uri HealthUri => new Uri($"http://127.0.0.1:{Port}/health/");
        public Uri IdentityUri => new Uri($"http://127.0.0.1:{Port}/identity/");

        public SecurePrintCloud Cloud { get; }
        public CloudHealth Health { get; }
        public IdentityStandIn Identity { get; }

        public void Start()
        {
            _apiHost.Open();
            _healthHost.Open();
            var listener = new HttpListener();
            listener.Prefixes.Add(IdentityUri.ToString());
            listener.Prefixes.Add(new Uri(ApiUri, "locations/").ToString());
            listener.Prefixes.Add(new Uri(ApiUri, "login/email/").ToString());
            listener.Start();
            _rawListener = listener;
            Task.Run(() => Serve(listener));
        }

        public void Stop()
        {
            _apiHost.Close();
            _healthHost.Close();
            var listener = _rawListener;
            _rawListener = null;
            try
            {
                listener?.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose() => Stop();

        private void Serve(HttpListener listener) => Serve(listener, context =>
        {
            var path = context.Request.Url.AbsolutePath;
            if (path.StartsWith(IdentityUri.AbsolutePath))
                Identity.Handle(context, path.Substring(IdentityUri.AbsolutePath.Length));
            else if (path.TrimEnd('/').EndsWith("/login/email"))
                ServeEmailLogin(context);
            else
                ServeLocations(context, path.Substring(ApiUri.AbsolutePath.Length).TrimEnd('/'));
        });

        /// <summary>
        /// Hands each request to handle on its own task until the listener stops; a request whose
        /// handling throws is aborted.
        /// </summary>
        internal static void Serve(HttpListener listener, Action<HttpListenerContext> handle)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Task.Run(() =>
                {
                    try
                    {
                        handle(context);
                    }
                    catch (Exception)
                    {
                        context.Response.Abort();
                    }
                });
            }
        }

        /// <summary>
        /// locations and locations/configurations: 304 when If-Modified-Since is not older than the
        /// resource's DateUpdated, else the resource.
        /// </summary>
        private void ServeLocations(HttpListenerContext context, string path)
        {
            var response = context.Response;
            object resource = path == "locations" ? Cloud.Locations : path == "locations/configurations" ? (object)Cloud.LocationConfigurations : null;
            var dateUpdated = (resource as Evritro.Mps.SecurePullPrint.Interfaces.IDateUpdated)?.DateUpdated;
            if (resource == null || context.Request.HttpMethod != "GET" || Cloud.Authenticate(context.Request.Url, context.Request.Headers) == null)
            {
                response.StatusCode = resource == null ? 404 : 401;
            }
            else if (DateTime.TryParse(context.Request.Headers["If-Modified-Since"], null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var since)
                     && DateTime.TryParse(dateUpdated, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var updated)
                     && updated <= since.AddSeconds(1))
            {
                response.StatusCode = 304;
            }
            else
            {
                Write(response, JsonConvert.SerializeObject(resource));
                return;
            }

            response.Close();
        }

        /// <summary>
        /// login/email: the tokens for the e-mail and PIN hash, 401 when they don't match.
        /// </summary>
        private void ServeEmailLogin(HttpListenerContext context)
        {
            var response = context.Response;
            response.StatusCode = 401;
            if (context.Request.HttpMethod == "POST" && Cloud.Authenticate(context.Request.Url, context.Request.Headers) != null)
            {
                using (var reader = new System.IO.StreamReader(context.Request.InputStream))
                {
                    try
                    {
                        var tokens = Cloud.EmailLogin(JsonConvert.DeserializeObject<ElteLix.SecurePullPrint.Service.Contracts.SppCredentials>(reader.ReadToEnd()));
                        response.StatusCode = 200;
                        Write(response, JsonConvert.SerializeObject(tokens));
                        return;
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }

            response.Close();
        }

        /// <summary>
        /// Answers the text in UTF-8 and closes the response.
        /// </summary>
        internal static void Write(HttpListenerResponse response, string text, string contentType = "application/json")
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
