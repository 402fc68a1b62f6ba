/*
 * Checks that a session route accepts only a ticket for the same user and domain that the route
 * names. A minimal IDirectQueueOperations implementation also acts as authentication provider: it
 * turns the Authorization header into a principal through SppSessionPrincipal. In RefreshService
 * it lets RemoteUserValidator check the route's user and domain before recording them in Seen. The
 * test calls the Refresh route with no header, an unknown ticket, another user's ticket and the
 * matching one.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Principal;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using Evritro.Mps.SecurePullPrint.Interfaces;
using Xunit;

namespace SecurePullPrint.Tests.WebApi
{
    /// <summary>
    /// Routes of IDirectQueueOperations through WebServiceHostSlim on a loopback port, with the
    /// session tickets SppSessionPrincipal issues and RemoteUserValidator checks (as JobMetaDataService does).
    /// </summary>
    public class SessionAuthorizationTests
    {
        /// <summary>
        /// Only RefreshService and the authentication members are reached by the test; the other
        /// operations return null or false.
        /// </summary>
        class Service : IDirectQueueOperations, WebServiceHostSlim.IAuthenticationProvider
        {
            readonly RemoteUserValidator _validator = new RemoteUserValidator();
            public string Seen;
            public string GetAuthenticateHeaderValue(Uri requestUri) => SppSessionPrincipal.GetAuthenticateHeaderValue();
            public IPrincipal Authenticate(Uri requestUri, NameValueCollection headers) => SppSessionPrincipal.GetPrincipal(headers["Authorization"]);
            /// <summary>
            /// Validate runs first, so Seen is set only when it returns without throwing.
            /// </summary>
            public void RefreshService(string domain, string username) { _validator.Validate(username, domain); Seen = username + "@" + domain; }
            public DriverInfoForLocalUi[] ListPrintDrivers() => null;
            public OperationStatus EquipPrintDriver(string username, string domain, string driverId, string profileId, string networkAddress) => null;
            public OperationStatus UploadPrintDriver(string username, string domain, string driverId, string configurationId, string profileName) => null;
            public LocationForLocalUi[] ListLocations(string domain, string username) => null;
            public LocationInfoForLocalUi CurrentLocation(string domain, string username) => null;
            public bool SetManualLocation(string domain, string username, LocationInfoForLocalUi location) => false;
            public Location[] GetLocations() => null;
        }

        [Fact]
        public void AuthorizedRouteNeedsTheCallersSessionTicket()
        {
            // Port 0 lets the OS pick a free loopback port, released before the host opens on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var service = new Service();
            using var host = new WebServiceHostSlim(service, new Uri($"http://127.0.0.1:{port}/SecurePrintService/"));
            host.Open();
            using var client = new HttpClient();
            HttpResponseMessage Get(string authorization)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/SecurePrintService/Service/dom/usr/Refresh");
                if (authorization != null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
                return client.Send(request);
            }

            var refused = Get(null);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            // Without a header the answer is 401 with a challenge naming the X-Spp-Session scheme.
            Assert.Contains("X-Spp-Session", refused.Headers.WwwAuthenticate.ToString());
            // A well-formed ticket that was never cached is also refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Get("X-Spp-Session " + Guid.NewGuid()).StatusCode);

            // A valid ticket for another user gets 403 rather than 401, and RefreshService never
            // records it.
            Assert.Equal(HttpStatusCode.Forbidden, Get(SppSessionPrincipal.CachePrincipal("other", "dom").ToAuthorization()).StatusCode);
            Assert.Null(service.Seen);

            // The matching ticket passes, and Seen becomes "usr@dom".
            Assert.Equal(HttpStatusCode.OK, Get(SppSessionPrincipal.CachePrincipal("usr", "dom").ToAuthorization()).StatusCode);
            Assert.Equal("usr@dom", service.Seen);
        }
    }
}
