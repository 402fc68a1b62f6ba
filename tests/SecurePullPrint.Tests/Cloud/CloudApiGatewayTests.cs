using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Interfaces;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.Communication;
using ElteLix.SecurePullPrint.Service.LocalNetworkInfoProvider;
using ElteLix.SecurePullPrint.Service.OpenId;
using ElteLix.SecurePullPrint.Service.Utils;
using Evritro.Mps.SecurePullPrint.Interfaces;
using Xunit;

namespace SecurePullPrint.Tests.Cloud
{
    public class CloudApiGatewayTests
    {
        [Fact]
        public void SettingsAreFetchedAndServedFromTheCacheWhileTheCloudIsDown()
        {
            using (var cloud = new CloudFixture())
            {
                cloud.StandIn.Cloud.Settings.SecureReleaseSettings.JobLifetime = "P7D";
                Assert.Equal("P7D", cloud.NewSettingsManager().Settings.SecureReleaseSettings.JobLifetime);

                cloud.StandIn.Stop();
                // Both managers use the fixture's Folder/settings path, so this one still finds
                // the copy cached by the first manager while the cloud is stopped.
                var offline = cloud.NewSettingsManager();
                Assert.True(offline.HasSettings);
                Assert.Equal("P7D", offline.Settings.SecureReleaseSettings.JobLifetime);
            }
        }

        [Fact]
        public void PostedJobAndDataComeBackForItsUser()
        {
            using (var cloud = new CloudFixture())
            {
                var token = cloud.StandIn.Identity.IssueTokens("user-1", "bob@example.com").AccessToken;
                var user = new User { Id = "user-1", Name = "bob", Domain = "CORP" };
                var job = new Job { Identifier = Guid.NewGuid(), User = user, DocumentName = "report.pdf" };

                cloud.Gateway.AddUserJob(job, token);
                cloud.Gateway.PostJobData(job.Identifier, new MemoryStream(new byte[] { 1, 2, 3 }), token);

                var listed = Assert.Single(cloud.Gateway.GetUserJobs(user, token));
                Assert.Equal(job.Identifier, listed.Identifier);
                // The fixture's JobNameCoder answers EncryptDocumentName with "enc:" plus the
                // name, so "report.pdf" is listed as "enc:report.pdf", which shows the name was
                // coded on its way to the cloud.
                Assert.Equal("enc:report.pdf", listed.DocumentName);
                using (var data = new MemoryStream())
                {
                    cloud.Gateway.GetReadJobStream(job.Identifier).CopyTo(data);
                    Assert.Equal(new byte[] { 1, 2, 3 }, data.ToArray());
                }
                // Reading data for an identifier that was never posted throws
                // KeyNotFoundException.
                Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => cloud.Gateway.GetReadJobStream(Guid.NewGuid()));
            }
        }

        [Fact]
        public void RejectedUserTokenRaisesUserTokenError()
        {
            using (var cloud = new CloudFixture())
            {
                // This stays null unless the gateway raises UserTokenError.
                UserTokenErrorArgs raised = null;
                cloud.Gateway.UserTokenError += (s, e) => raised = e;
                var user = new User { Id = "user-2", Name = "eve", Domain = "CORP" };

                var error = Assert.Throws<MpsWebException>(() => cloud.Gateway.GetUserJobs(user, "forged"));
                Assert.Equal("InvalidUserAccessToken", error.Error.ErrorCode);
                Assert.Equal("forged", raised?.AccessToken);
            }
        }

        /// <summary>
        /// A job post answered with a proxy's 503 page is sent again; an answer with the cloud's
        /// own error is not; a refused connection reports the cloud offline.
        /// </summary>
        [Fact]
        public void ProxysServiceUnavailableIsRetriedTheCloudsErrorIsNotAndARefusedConnectionReportsOffline()
        {
            using (var cloud = new CloudFixture())
            using (var proxy = new System.Net.HttpListener())
            {
                // Answers are given in order and Math.Min repeats the last one: the first
                // AddUserJob gets the 503 page (request 1), its resend gets 200 (request 2), and
                // the second AddUserJob gets the JSON 500 (request 3), which is thrown without a
                // resend. That gives three requests in all.
                var answers = new[] { (503, "<html>busy</html>"), (200, "{}"), (500, "{\"ErrorCode\":\"InsufficientFund\"}") };
                var requests = 0;
                // Resolving relative to ApiUri keeps its scheme, host and port, so the proxy is
                // reached like the cloud but at another path.
                var apiUri = new Uri(cloud.StandIn.ApiUri, "../proxy/");
                proxy.Prefixes.Add(apiUri.ToString());
                proxy.Start();
                Task.Run(() =>
                {
                    while (proxy.IsListening)
                    {
                        // GetContext blocks until the next request arrives; each response is
                        // closed before the gateway's call can return, so the counter is up to
                        // date when it is checked.
                        var response = proxy.GetContext().Response;
                        var (status, body) = answers[Math.Min(requests++, answers.Length - 1)];
                        response.StatusCode = status;
                        response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(body));
                        response.Close();
                    }
                });
                var offline = 0;
                // This gateway counts offline reports in a local variable instead of the fixture's
                // OfflineReports, so only this gateway's reports are counted.
                var gateway = cloud.NewGateway(() => offline++, apiUri);
                var job = new Job { Identifier = Guid.NewGuid(), User = new User { Id = "user-1", Name = "bob", Domain = "CORP" }, DocumentName = "report.pdf" };

                gateway.AddUserJob(job, "token");
                Assert.Equal("InsufficientFund", Assert.Throws<MpsWebException>(() => gateway.AddUserJob(job, "token")).Error.ErrorCode);
                Assert.Equal(3, requests);

                proxy.Stop();
                cloud.StandIn.Stop();
                Assert.Equal(System.Net.WebExceptionStatus.ConnectFailure, Assert.Throws<System.Net.WebException>(() => gateway.GetUserJobs(job.User, "token")).Status);
                // The refused call is counted as exactly one offline report.
                Assert.Equal(1, offline);
            }
        }

        [Fact]
        public void NotModifiedAnswerKeepsTheCachedCopy()
        {
            using (var cloud = new CloudFixture())
            {
                var stored = cloud.StandIn.Cloud;
                stored.Locations = new ListLocationsResponse { DateUpdated = DateTime.UtcNow.AddMinutes(-5).ToString("o"), Locations = new[] { new Location { Name = "HQ" } } };
                // The getter keeps its copy in a file under the fixture's folder and refreshes it
                // through the gateway's ListLocations.
                var cache = new CachedGetterWithDateUpdated<ListLocationsResponse>(Path.Combine(cloud.Folder, "locations.cache"), cloud.Gateway.ListLocations);
                Assert.Equal("HQ", cache.Get().Locations.Single().Name);

                // DateUpdated is unchanged and the list is now empty, yet the getter still returns
                // the cached HQ list.
                stored.Locations = new ListLocationsResponse { DateUpdated = stored.Locations.DateUpdated, Locations = new Location[0] };
                Assert.Equal("HQ", cache.Get().Locations.Single().Name);

                // A DateUpdated about five minutes newer makes the getter take the new list.
                stored.Locations = new ListLocationsResponse { DateUpdated = DateTime.UtcNow.ToString("o"), Locations = new[] { new Location { Name = "Branch" } } };
                Assert.Equal("Branch", cache.Get().Locations.Single().Name);
            }
        }

        [Fact]
        public void OfflineModeIsDetectedWhenTheCloudStopsAnswering()
        {
            using (var cloud = new CloudFixture())
            {
                cloud.StandIn.Cloud.Settings.SecureReleaseSettings.SecurePrintFailoverAllowed = true;
                var settings = cloud.NewSettingsManager();
                Assert.True(settings.Settings.SecureReleaseSettings.SecurePrintFailoverAllowed);
                var detector = new OfflineModeDetector(cloud.StandIn.HealthUri, settings, cloud.Identity, null, Fake<ILocalNetworkInfoProvider>.Of());
                // The cloud is still answering, so the detector starts out online.
                Assert.False(detector.InOfflineMode);

                cloud.StandIn.Stop();
                // After the issue is reported, detection with the health endpoint gone returns
                // true.
                detector.ReportIssue();
                Assert.True(detector.DetectOfflineMode());
            }
        }

        [Fact]
        public async Task UserTokenManagerRenewsThroughOAuth2AndDropsARejectedRefreshToken()
        {
            using (var cloud = new CloudFixture())
            {
                cloud.StandIn.Cloud.Settings.SecureReleaseSettings.AuthenticationProvider = AuthenticationProvider.ActiveDirectory;
                var settings = cloud.NewSettingsManager();
                Assert.Equal(AuthenticationProvider.ActiveDirectory, settings.Settings.SecureReleaseSettings.AuthenticationProvider);
                // User identities are kept in the fixture's folder and in the in-memory user scope
                // storage.
                var identities = new UserIdentityManager(cloud.Folder, settings, cloud.Gateway, CloudFixture.NewUserScopeStorage(), cloud.Identity);
                var oauth = new OAuth2Client(cloud.StandIn.IdentityUri.ToString(), CloudFixture.CustomerId, new ShortLivedHttpClientFactory());
                var tokens = new UserTokenManager(identities, settings, oauth, cloud.Gateway, Fake<IOfflineModeDetector>.Of(), u => { });
                var user = new User { Name = "bob", Domain = "CORP" };
                var removed = false;
                identities.IdentityRemoved += (s, e) => removed = true;

                var signIn = cloud.StandIn.Identity.IssueTokens("user-7", "bob@example.com");
                identities.SetUserInfo(user, new ElteLix.SecurePullPrint.Core.Common.UserInfo { Id = "user-7", Email = "bob@example.com", RefreshToken = signIn.RefreshToken });
                var accessToken = await tokens.GetExistingUserAccessTokenAsync(user);
                // A different access token that still maps to user-7 shows it was newly issued,
                // not the one handed out at sign-in.
                Assert.NotEqual(signIn.AccessToken, accessToken);
                Assert.Equal("user-7", cloud.StandIn.Identity.UserIdOf(accessToken));

                // Once the refresh token is revoked, a forced renewal returns null, raises
                // IdentityRemoved and drops the stored user info.
                cloud.StandIn.Identity.RevokeRefreshTokens("user-7");
                Assert.Null(await tokens.GetExistingUserAccessTokenAsync(user, force: true));
                Assert.True(removed);
                Assert.Null(identities.GetUserInfo(user));
            }
        }
    }
}
