/*
 * Starts a JobMetaDataService over HTTP on a free loopback port, wired to the cloud fixture's API
 * and identity endpoints, then drives its routes with an HttpClient the way the print agent and
 * the local job UI do. The constructor registers faked OS services and writes a protected customer
 * key. It builds one gateway and one set of settings, identity, token, job and association
 * managers, and hands these same instances to both JobStoreEventDispatcher and the service.
 * Helpers send requests, optionally with a session ticket for a user of Domain, associate users,
 * and post jobs until the job manager raises JobAdded. Each test checks what the routes answer and
 * what the cloud fixture recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using ElteLix.SecurePullPrint;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.BillingAccount;
using ElteLix.SecurePullPrint.Service.Communication;
using ElteLix.SecurePullPrint.Service.DeviceDiscovery;
using ElteLix.SecurePullPrint.Service.OpenId;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using ElteLix.SecurePullPrint.Service.Utils;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using Evritro.Mps.SecurePullPrint.Interfaces;
using Newtonsoft.Json;
using SecurePullPrint.Stubs.Cloud;
using SecurePullPrint.Tests.Cloud;
using Xunit;
using JM = ElteLix.SecurePullPrint.JobManager.JobManager;

namespace SecurePullPrint.Tests.WebApi
{
    /// <summary>
    /// JobMetaDataService with its collaborators behind JobMetaDataServiceHost on a loopback port,
    /// against the stand-in cloud; the job store events go through JobStoreEventDispatcher.
    /// </summary>
    [Collection("Service")]
    public sealed class JobMetaDataServiceTests : IDisposable
    {
        /// <summary>
        /// Default user and domain of the helpers; route paths and session tickets are built from
        /// them unless a test passes another user.
        /// </summary>
        const string Name = "alice", Domain = "CORP";
        /// <summary>
        /// The fixture owns the temporary folder and the cloud endpoints; Dispose releases it after
        /// the host that calls it.
        /// </summary>
        readonly CloudFixture cloud = new CloudFixture();
        readonly JM jobs;
        readonly UserIdentityManager identities;
        readonly SettingsManager settings;
        readonly JobMetaDataServiceHost host;
        /// <summary>
        /// One client serves every request of a test, including the post to the OpenID login page,
        /// which lies outside baseUri.
        /// </summary>
        readonly HttpClient http = new HttpClient();
        readonly string baseUri;

        public JobMetaDataServiceTests()
        {
            // The host settings as the installer and JobSender write them: the PublicApis are those the Beacon server publishes.
            ServiceLocator.Register(Fake<IRegistry>.Of((name, args) => name switch
                {
                    "get_PrintScoutAppDataPath" => cloud.Folder,
                    "get_PublicApis" => new BeaconStandIn(cloud.StandIn.Port).PublicApis.ToDictionary(x => x.Name, x => x.Endpoint),
                    _ => null
                }),
                Fake<IServices>.Of(), Fake<IUsers>.Of(), Fake<IPrinters>.Of(), Fake<IRenderer>.Of(), Fake<IUserScopeStorage>.Of());
            // ??= keeps any factory already set on this static and installs the default storage
            // only when it is null.
            ElteLix.PrintAgent.LocalConfigImpl.KeyValueStorageFactory ??= () => new ElteLix.PrintAgent.KeyValueStorage();
            Directory.CreateDirectory(Path.Combine(cloud.Folder, "Registration"));
            // The customer key is serialized with DataContractSerializer and protected before
            // writing; AnonymousRoutesAnswer reads its DisplayName back through LocalServiceState.
            using (var customerKey = new MemoryStream())
            {
                new DataContractSerializer(typeof(CustomerKey)).WriteObject(customerKey, new CustomerKey { DisplayName = "Contoso Test" });
                File.WriteAllBytes(Path.Combine(cloud.Folder, "Registration", "CustomerKey.bin"), SecurityUtil.Protect(customerKey.ToArray()));
            }
            // A 32-byte key of the values 1 through 32, given to both JobCoder and LocalJobStore,
            // so the local store and the coder share it.
            var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var customer = Guid.Parse(CloudFixture.CustomerId);
            var coder = new JobCoder(customer, key, null, null);
            var channel = new ChannelManager<ISecurePrintCloudService>(cloud.StandIn.ApiUri, cloud.Identity, null, false, TimeSpan.FromSeconds(10)).GetChannel();
            var gateway = new CloudApiGateway(channel, channel, cloud.Identity, Fake<IRegistry>.Of(), coder, () => { });
            settings = cloud.NewSettingsManager(gateway);
            Assert.NotNull(settings.Settings); // fetched once, as the service's start does
            var offline = Fake<IOfflineModeDetector>.Of();
            identities = new UserIdentityManager(cloud.Folder, settings, gateway, CloudFixture.NewUserScopeStorage(), cloud.Identity);
            var oauth = new OAuth2Client(cloud.StandIn.IdentityUri.ToString(), CloudFixture.CustomerId, new ShortLivedHttpClientFactory());
            var tokens = new UserTokenManager(identities, settings, oauth, gateway, offline, u => { });
            // The first callback ignores its arguments and the other two throw
            // NotSupportedException, so a test that reaches them fails.
            jobs = new JM(new LocalJobStore(Path.Combine(cloud.Folder, "jobs"), null, customer, key), coder,
                (id, data, user) => { }, id => throw new NotSupportedException(), url => throw new NotSupportedException());
            var userFactory = new SppUserFactory();
            var associations = new UserAssociationManager(gateway, identities, settings, tokens, Fake<IRegistry>.Of(), Fake<IUsers>.Of(), userFactory, Path.Combine(cloud.Folder, "Users.bin"));
            var releaseActivity = new ReleaseActivityManager(gateway);
            var policyPrint = new PolicyPrint(gateway);
            var delegates = new DelegatePrintManager(settings, gateway, tokens, identities, u => null, false);
            var billing = new BillingAccountManager(settings, gateway, tokens);
            var notifications = new NotificationServer();
            // Nothing keeps the dispatcher; it is constructed only for what its constructor
            // connects to jobs and the other managers.
            new JobStoreEventDispatcher(jobs, gateway, notifications, JobReporter.Instance, settings, offline, releaseActivity, associations, tokens, policyPrint, delegates, billing);
            // The service shares the gateway, settings, identities, tokens and associations with
            // the dispatcher, so a change made through a route is seen by event handling and by
            // the tests' direct calls on identities and jobs.
            var service = new JobMetaDataService(jobs, gateway, notifications,
                new DeviceManager(CancellationToken.None, gateway, new SnmpV3ConfigurationsProvider(false, Path.Combine(cloud.Folder, "snmp"))), settings, userFactory,
                associations, identities, tokens, coder, oauth, releaseActivity, offline, cloud.Identity, new RemoteUserValidator(), policyPrint,
                Fake<IDataPrivacyManager>.Of(), delegates, Fake<IQueueManager>.Of(), Fake<ILocationManager>.Of(), Fake<IOperationManager>.Of(),
                billing, Fake<ITelemetry>.Of(), new SsoHelperClient(cloud.Identity, null, false));

            // Port 0 lets the OS choose a free loopback port, which is read and released before
            // the host binds to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // The trailing slash lets helpers append a route directly, e.g. baseUri + "Ping".
            baseUri = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/SecurePrintService/";
            probe.Stop();
            host = new JobMetaDataServiceHost(service, new Uri(baseUri));
            host.Start();
        }

        public void Dispose()
        {
            // The host stops before the fixture it depends on is disposed.
            host.Dispose();
            cloud.Dispose();
        }

        /// <summary>
        /// Returns the response whatever its status, for tests that check refusals; with session
        /// set, the Authorization header carries the ticket SppSessionPrincipal caches for user in
        /// Domain, added without header validation.
        /// </summary>
        HttpResponseMessage Send(HttpMethod method, string path, string body = null, bool session = false, string user = Name)
        {
            var request = new HttpRequestMessage(method, baseUri + path);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (session) request.Headers.TryAddWithoutValidation("Authorization", SppSessionPrincipal.CachePrincipal(user, Domain).ToAuthorization());
            return http.Send(request);
        }

        string Get(string path, bool session = false, string user = Name) => Call(HttpMethod.Get, path, null, session, user);

        /// <summary>
        /// Fails the test on any non-success status, with path, code and body in the message, e.g.
        /// "Ping: 500 &lt;body&gt;"; the body is returned as raw JSON text.
        /// </summary>
        string Call(HttpMethod method, string path, string body = null, bool session = false, string user = Name)
        {
            var response = Send(method, path, body, session, user);
            // Blocks on the asynchronous read, since the helpers are synchronous.
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
            return text;
        }

        /// <summary>
        /// The agent's association (POST AssociateUser) registers the directory user with the cloud.
        /// </summary>
        string AssociateUser(string name = Name)
        {
            var association = new LocalUserAssociation { UserName = name, DomainName = Domain, ReportedUserName = name, ReportedDomainName = Domain };
            Call(HttpMethod.Post, "AssociateUser", JsonConvert.SerializeObject(association));
            // Returns the cloud user Id identities now holds for this user, or null when it has no
            // info for it.
            return identities.GetUserInfo(new User { Name = name, Domain = Domain })?.Id;
        }

        /// <summary>
        /// Makes the customer one whose users sign in that way, and has the service fetch its settings again.
        /// </summary>
        void SignInBy(AuthenticationProvider provider, bool email = false)
        {
            cloud.StandIn.Cloud.Settings.SecureReleaseSettings.AuthenticationProvider = provider;
            cloud.StandIn.Cloud.Settings.SecureReleaseSettings.EmailAuthenticationEnabled = email;
            settings.Invalidate(true);
        }

        Guid PostJob(string userId, string name = Name)
        {
            var id = Guid.NewGuid();
            // Metadata is posted before raw data; userId may be null, as in the OpenID test,
            // leaving only name and domain to identify the owner.
            var meta = JsonConvert.SerializeObject(new { Identifier = id, DocumentName = "Budget.xlsx", SubmittedTime = DateTime.UtcNow, User = new { Id = userId, Name = name, Domain } });
            Call(HttpMethod.Post, $"JobMetaData/{id}", meta);
            var raw = Path.Combine(cloud.Folder, id + ".raw");
            // A short print stream that contains the job id, written as Latin1 so each char
            // becomes one byte.
            File.WriteAllText(raw, "\x1B%-12345X@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "E" + id + "\f\x1B" + "E\x1B%-12345X", Encoding.Latin1);
            var added = new ManualResetEventSlim();
            // Subscribed before the raw data is posted so a JobAdded raised during that call is
            // not missed; it filters on id because the event fires for any job.
            jobs.JobAdded += (s, e) => { if (e.Job.Identifier == id) added.Set(); };
            Call(HttpMethod.Post, $"JobRawData/{id}", JsonConvert.SerializeObject(new { Owner = name, DocumentName = "Budget.xlsx", RawDataFilename = raw }));
            Assert.True(added.Wait(TimeSpan.FromSeconds(30)));
            return id;
        }

        [Fact]
        public void AnonymousRoutesAnswer()
        {
            // Anonymous routes need no session; JobCount is 0 because each test starts with an
            // empty jobs folder.
            Assert.Equal("OK", JsonConvert.DeserializeObject<string>(Get("Ping")));
            Assert.Equal("Contoso Test", JsonConvert.DeserializeObject<LocalServiceState>(Get("LocalServiceState")).Customer);
            Assert.NotNull(JsonConvert.DeserializeObject<FeatureFlagsForLocalUi>(Get("FeatureFlags")));
            Assert.Equal(AuthenticationProvider.Internal, JsonConvert.DeserializeObject<CustomerSettings>(Get("CustomerSettings")).SecureReleaseSettings.AuthenticationProvider);
            Assert.Equal(0, JsonConvert.DeserializeObject<int>(Get("JobCount")));
        }

        [Fact]
        public void AssociatedUserGetsJobsListedCountedDeletedAndLoginEmail()
        {
            var userId = AssociateUser();
            Assert.NotNull(userId);
            Assert.True(cloud.StandIn.Cloud.Users.ContainsKey(userId));
            // What the print agent's SecurePrintServiceClient.GetOpenIdLoginEmail asks: a JSON string (AD users have none).
            Assert.Null(JsonConvert.DeserializeObject<string>(Get($"Users/{Domain}/{Name}/OpenIdLoginEmail")));

            var id = PostJob(userId);
            Assert.Equal(1, JsonConvert.DeserializeObject<int>(Get("JobCount")));
            // The fixture's copy of the job is expected to carry a DocumentName different from the
            // posted one, so the name did not reach the cloud in plain text.
            Assert.NotEqual("Budget.xlsx", cloud.StandIn.Cloud.Jobs[id].DocumentName);

            // The same listing route without a session ticket answers 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, $"Jobs/{Domain}/{Name}").StatusCode);
            var listed = Assert.Single(JsonConvert.DeserializeObject<JobForLocalUi[]>(Get($"Jobs/{Domain}/{Name}", session: true)));
            Assert.Equal((id, "Budget.xlsx"), (listed.Identifier, listed.DocumentName));

            // Deleting through the route drops the count back to 0 and empties the listing.
            Call(HttpMethod.Delete, $"Jobs/{Domain}/{Name}/{id}", session: true);
            Assert.Equal(0, JsonConvert.DeserializeObject<int>(Get("JobCount")));
            Assert.Empty(JsonConvert.DeserializeObject<JobForLocalUi[]>(Get($"Jobs/{Domain}/{Name}", session: true)));
        }

        /// <summary>
        /// As the job UI signs a new user in with e-mail and PIN: register, verify, set the PIN, log in.
        /// </summary>
        [Fact]
        public void EmailUserVerifiedWithAPinLogsInWithThatPinOnly()
        {
            const string email = "alice@example.com";
            SignInBy(AuthenticationProvider.Internal, email: true);
            // Posts to a route under Users/Domain/Name with a session ticket for that user.
            string Post(string route, object body) => Call(HttpMethod.Post, $"Users/{Domain}/{Name}/{route}", JsonConvert.SerializeObject(body), session: true);
            Assert.True(JsonConvert.DeserializeObject<RegisterUserEmailResponse>(Post("Email/Register/", new { Email = email })).Success);
            var verified = JsonConvert.DeserializeObject<VerifyUserEmailResponse>(Post("Email/Verify", new { Email = email, Code = "123456" }));
            Assert.True(verified.Success);
            // The token from Verify is passed on with the PIN.
            Post("Pin", new { Email = email, Pin = "4711", verified.Token });

            // A wrong PIN still gets a success status; the returned UserInfo then has null Email
            // and Id.
            var wrongPin = JsonConvert.DeserializeObject<ElteLix.SecurePullPrint.Core.Common.UserInfo>(Post("EmailLogin", new { Username = email, Password = "0000" }));
            Assert.Equal((null, null), (wrongPin.Email, wrongPin.Id));
            var user = JsonConvert.DeserializeObject<ElteLix.SecurePullPrint.Core.Common.UserInfo>(Post("EmailLogin", new { Username = email, Password = "4711" }));
            // The Id must equal the one the identity fixture maps the verification token to.
            Assert.Equal((email, cloud.StandIn.Identity.UserIdOf(verified.Token)), (user.Email, user.Id));
        }

        /// <summary>
        /// The OpenID sign-in: the browser signs in on the login page of OpenIdSettings, the service
        /// gets the code from the sso-helper and exchanges it with the identity server; the user's
        /// printed job is then listed to the user.
        /// </summary>
        [Fact]
        public void OpenIdUserSignedInOnTheLoginPageIsLoggedInAndSeesTheJobPrinted()
        {
            SignInBy(AuthenticationProvider.OpenIdCustom);
            Settings.Reload();
            var openId = JsonConvert.DeserializeObject<OpenIdSettings>(Get("OpenIdSettings"));
            var state = Guid.NewGuid().ToString("N");
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "alice@example.com" });
            // Posted directly to the login page with the state, as a browser would;
            // EnsureSuccessStatusCode throws on failure.
            http.Send(new HttpRequestMessage(HttpMethod.Post, $"{openId.LoginBaseUrl}?state={state}") { Content = form }).EnsureSuccessStatusCode();

            var loginData = new Dictionary<string, string> { ["state"] = state, ["authcode_url"] = openId.CallBackBaseUrl, ["code_verifier"] = "verifier", ["redirect_uri"] = openId.CallBackBaseUrl };
            // The dictionary is serialized twice, so the body is a JSON string whose content is
            // the JSON object.
            Assert.True(JsonConvert.DeserializeObject<bool>(Call(HttpMethod.Post, $"Users/{Domain}/{Name}/OpenIdLogin", JsonConvert.SerializeObject(JsonConvert.SerializeObject(loginData)), session: true)));
            Assert.Equal("alice@example.com", JsonConvert.DeserializeObject<string>(Get($"Users/{Domain}/{Name}/OpenIdLoginEmail")));

            // Posted with no user id, the job is still listed to the user signed in through
            // OpenID.
            var id = PostJob(null);
            Assert.Equal(id, Assert.Single(JsonConvert.DeserializeObject<JobForLocalUi[]>(Get($"Jobs/{Domain}/{Name}", session: true))).Identifier);
        }

        /// <summary>
        /// A job nobody delegates to alice is listed to her with nobody as its owner; released (as the
        /// cloud releases it), it leaves both lists.
        /// </summary>
        [Fact]
        public void DelegatedJobIsListedToTheDelegateWithItsOwnerUntilReleased()
        {
            // Delegation is enabled on the fixture's settings, and Invalidate(true) makes the
            // service fetch them again.
            cloud.StandIn.Cloud.Settings.SecureReleaseSettings.DelegatePrintEnabled = true;
            settings.Invalidate(true);
            AssociateUser();
            var id = PostJob(AssociateUser("nobody"), "nobody");
            // The Search answer is used as raw JSON and wrapped in brackets to form the array body
            // of the delegation post.
            var alice = Get($"DelegatePrint/{Domain}/nobody/Search?term=ali", session: true, user: "nobody");
            Call(HttpMethod.Post, $"DelegatePrint/{Domain}/nobody/Jobs/{id}", $"[{alice}]", session: true, user: "nobody");
            JobForLocalUi[] List(string user) => JsonConvert.DeserializeObject<JobForLocalUi[]>(Get($"Jobs/{Domain}/{user}", session: true, user: user));
            var delegated = Assert.Single(List(Name));
            // The owner is shown as name@domain, here "nobody@" followed by Domain.
            Assert.Equal((id, $"nobody@{Domain}"), (delegated.Identifier, delegated.DelegatePrint.OwnerDisplayName));

            // Released on the job manager directly, not through a route; both lists are expected
            // empty afterwards.
            jobs.ReleaseJob(Guid.NewGuid(), new ElteLix.SecurePullPrint.JobManager.JobReleaseRequest.Job { JobId = id }, "ipp://127.0.0.1:631/printers/TestPrinter", true);
            Assert.Empty(List(Name));
            Assert.Empty(List("nobody"));
        }

        [Fact]
        public void ReleasedJobIsReportedInAnEncryptedJobUploadFile()
        {
            var id = PostJob(AssociateUser());
            var released = new ManualResetEventSlim();
            // Subscribed before the release so the event cannot fire unobserved; the wait allows
            // up to 60 seconds.
            jobs.JobReleased += (s, e) => released.Set();
            jobs.ReleaseJob(Guid.NewGuid(), new ElteLix.SecurePullPrint.JobManager.JobReleaseRequest.Job { JobId = id }, "ipp://127.0.0.1:631/printers/TestPrinter", true);
            Assert.True(released.Wait(TimeSpan.FromSeconds(60)));

            var file = Path.Combine(Settings.AppDataFolder, "JobUpload", id.ToString());
            // The upload file may appear after the event, so this polls up to 50 times at 100 ms,
            // about 5 seconds; ReadAllBytes throws if it is still missing.
            for (var i = 0; i < 50 && !File.Exists(file); i++) Thread.Sleep(100);
            var content = File.ReadAllBytes(file);
            // Deleted so it does not remain in the AppDataFolder after the test.
            File.Delete(file);
            // The printer address must not appear in the bytes read as text, so the file is not
            // plain JSON.
            Assert.DoesNotContain("TestPrinter", Encoding.Latin1.GetString(content));
            string json = null;
            // MachineDecrypt hands the plaintext stream to the callback, which captures it into
            // json.
            SecurityUtil.MachineDecrypt(new MemoryStream(content), plain => json = new StreamReader(plain).ReadToEnd());
            var report = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(json);
            Assert.Equal(("ipp://127.0.0.1:631/printers/TestPrinter", "Normal"), ((string)report["PrinterAddress"], (string)report["TransactionType"]));
            Assert.Contains("Budget.xlsx", (string)report["JobMetaData"]);
            // At least one non-null release status update must have reached the cloud fixture.
            Assert.Contains(cloud.StandIn.Cloud.ReleaseStatusUpdates, u => u != null);
        }

        [Fact]
        public void FinishingIsNotAppliedForADeviceThatReportsNoFinishing()
        {
            // An empty SupportedOptions reports no finishing; Pages is expected to stay 2 even
            // though 2 copies are requested.
            var job = new Job { SupportedOptions = new SupportedOptions(), Contents = new Contents { Duplex = false, Counts = new Counts { Copies = 1, Pages = 2, PagesBW = 2, PagesColor = 0, Sheets = 2 } } };
            JobReporter.ApplyFinishingOptionsToJobContents(job, new FinishingOptions { Copies = 2 });
            Assert.Equal(2, job.Contents.Counts.Pages);
        }

        [Fact]
        public void PrintDriverRoutesTakeOnlyADriversTokenTheCloudIssued()
        {
            HttpStatusCode Equip(string token)
            {
                var request = new HttpRequestMessage(HttpMethod.Put, baseUri + $"PrintDriver/{Domain}/{Name}/Equip/{Guid.NewGuid()}/{Guid.NewGuid()}/127.0.0.2");
                request.Headers.Add("Token", token);
                return http.Send(request).StatusCode;
            }

            // Encrypted with the machine key but never issued by the cloud, this token gets 403;
            // only the token IssueCloudPrintDriversToken returns for the machine key's full XML,
            // private parameters included, gets 200.
            var unissued = Convert.ToBase64String(CloudFixture.MachineKey.Encrypt(Encoding.UTF8.GetBytes("unissued"), System.Security.Cryptography.RSAEncryptionPadding.Pkcs1));
            Assert.Equal(HttpStatusCode.Forbidden, Equip(unissued));
            Assert.Equal(HttpStatusCode.OK, Equip(cloud.StandIn.Cloud.IssueCloudPrintDriversToken(CloudFixture.MachineKey.ToXmlString(true))));
        }
    }
}
