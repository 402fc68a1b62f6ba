// Stand-in for the Beacon server the print agent (JobSender) talks to, which cannot be had here.
// On 127.0.0.1 under /beacon/ it serves the routes of the agent's IBeaconService (settings with
// If-Modified-Since, agent reports, job posts, enrolment, public APIs),
// GET printagent/jobs, a plain read of the jobs it was sent, for a person or a test to see what the
// Beacon server received,
// installconfig, which issues a customer key and answers the InstallConfig.ini an installer
// would write for it, and printdriverstoken?customerId=, the drivers portal's cloud print drivers
// token for an enrolled machine of that customer. It keeps what it is sent in memory and answers from it;
// the report of a direct release takes the job out of the cloud's lists.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using Newtonsoft.Json;
using CustomerKey = ElteLix.SecurePullPrint.Service.CustomerKey;

namespace SecurePullPrint.Stubs.Cloud
{
    public sealed class BeaconStandIn : IDisposable
    {
        private readonly ConcurrentDictionary<string, CustomerKey> _issued = new ConcurrentDictionary<string, CustomerKey>();
        private readonly ConcurrentDictionary<string, string> _rsaKeys = new ConcurrentDictionary<string, string>();
        private readonly SecurePrintCloud _cloud;
        private HttpListener _listener;

        /// <param name="cloud">The cloud whose drivers portal issues the drivers tokens, and which the reports of
        /// direct releases update; none without it.</param>
        public BeaconStandIn(int port, SecurePrintCloud cloud = null)
        {
            Port = port;
            _cloud = cloud;
            Settings = new Settings
            {
                SchemaVersion = "1.0",
                DateSettingsUpdated = DateTime.UtcNow.AddSeconds(-1),
                JobTracking = new JobTracking(),
                SecurePullPrint = new FeatureSwitch { Enabled = true },
                SNMP = new Snmp { Enabled = false, Port = 161, Communities = new[] { "public" } },
            };
            PublicApis = new[]
            {
                new PublicApi { Name = "PrintScoutSrApi", Endpoint = $"http://127.0.0.1:{port}/api/" },
                new PublicApi { Name = "identity-sts", Endpoint = $"http://127.0.0.1:{port}/identity" },
                new PublicApi { Name = "sso-helper", Endpoint = $"http://127.0.0.1:{port}/identity/sso-helper" },
                new PublicApi { Name = "CloudHealthApi", Endpoint = $"http://127.0.0.1:{port}/health/" },
                new PublicApi { Name = "CloudConnector", Endpoint = $"ws://127.0.0.1:{port + 1}/connector" },
            };
        }

        public int Port { get; }

        /// <summary>
        /// The agents' ServerUrl.
        /// </summary>
        public Uri ServerUri => new Uri($"http://127.0.0.1:{Port}/beacon/");

        /// <summary>
        /// What GET printagent/settings answers; change DateSettingsUpdated along with it.
        /// </summary>
        public Settings Settings { get; set; }

        public int PreferredProtocolVersion { get; set; } = 1;

        public PublicApi[] PublicApis { get; set; }

        public ConcurrentQueue<Agent> Agents { get; } = new ConcurrentQueue<Agent>();

        public ConcurrentQueue<Job> Jobs { get; } = new ConcurrentQueue<Job>();

        public ConcurrentQueue<string> Registered { get; } = new ConcurrentQueue<string>();

        public void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(ServerUri.ToString());
            listener.Start();
            _listener = listener;
            Task.Run(() => Serve(listener));
        }

        public void Dispose()
        {
            var listener = _listener;
            _listener = null;
            try
            {
                listener?.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Issues a new customer key and returns the InstallConfig.ini that installs an agent with
        /// it (values encrypted the installer's way, with no site password).
        /// </summary>
        public string IssueInstallConfig(string displayName = "Stand-in Customer")
        {
            var key = new CustomerKey
            {
                Customer = Guid.NewGuid().ToString(),
                DisplayName = displayName,
                ConsumerCredentialsKey = Guid.NewGuid().ToString("N"),
                ConsumerCredentialsSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)),
            };
            _issued[key.Customer] = key;
            string rsaKey;
            using (var rsa = RSA.Create(2048))
            {
                rsaKey = _rsaKeys[key.Customer] = rsa.ToXmlString(true);
            }

            var ini = new StringBuilder();
            ini.AppendLine("[InstallConfig]");
            ini.AppendLine("ConsumerCredentialsKey=" + key.ConsumerCredentialsKey);
            ini.AppendLine("ConsumerCredentialsSecret=" + key.ConsumerCredentialsSecret);
            ini.AppendLine("SecurePullPrintSiteKey=" + SecurityUtil.Encrypt(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), null));
            ini.AppendLine("SecurePullPrintRsaKey=" + SecurityUtil.Encrypt(rsaKey, null));
            ini.AppendLine("CustomerDisplayName=" + key.DisplayName);
            ini.AppendLine("CustomerId=" + key.Customer);
            ini.AppendLine("ProxyPassword=");
            ini.AppendLine("ProxyUrl=");
            ini.AppendLine("ProxyBypassEnabled=false");
            ini.AppendLine("ProxyUsername=");
            ini.AppendLine("SecurePrinterName=");
            ini.AppendLine("ServerUrl=" + ServerUri);
            ini.AppendLine("EnforceCertificateValidation=false");
            ini.AppendLine("ServerProtocolVersion=V1");
            ini.AppendLine("DefaultDataPrivacyRegion=");
            return ini.ToString();
        }

        private void Serve(HttpListener listener) =>
            CloudStandIn.Serve(listener, context => Handle(context, context.Request.Url.AbsolutePath.Substring(ServerUri.AbsolutePath.Length).TrimEnd('/')));

        private void Handle(HttpListenerContext context, string path)
        {
            var request = context.Request;
            var response = context.Response;
            var route = request.HttpMethod + " " + path;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            switch (route)
            {
                case "GET installconfig":
                    CloudStandIn.Write(response, IssueInstallConfig(), "text/plain");
                    return;
                case "GET printdriverstoken":
                    // Encrypted with the key of the customer's install config, as the local UI passes it on.
                    var customer = request.QueryString["customerId"] ?? "";
                    if (_cloud == null || !Registered.Contains(customer) || !_rsaKeys.TryGetValue(customer, out var rsaKey))
                    {
                        Close(response, 404);
                        return;
                    }
                    CloudStandIn.Write(response, _cloud.IssueCloudPrintDriversToken(rsaKey), "text/plain");
                    return;
                case "POST printagent/registrations":
                    var key = JsonConvert.DeserializeObject<CustomerKey>(body);
                    if (key == null || !_issued.TryGetValue(key.Customer ?? "", out var issued)
                        || issued.ConsumerCredentialsKey != key.ConsumerCredentialsKey || issued.ConsumerCredentialsSecret != key.ConsumerCredentialsSecret)
                    {
                        Close(response, 403);
                        return;
                    }
                    Registered.Enqueue(issued.Customer);
                    key.IsRegistered = true;
                    key.DisplayName = issued.DisplayName;
                    CloudStandIn.Write(response, JsonConvert.SerializeObject(key));
                    return;
                case "GET printagent/settings":
                    var settings = Settings;
                    response.Headers["X-EVRITRO-PREFERRED-PROTOCOL-VERSION"] = PreferredProtocolVersion.ToString(CultureInfo.InvariantCulture);
                    if (DateTime.TryParse(request.Headers["If-Modified-Since"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var since)
                        && settings.DateSettingsUpdated.ToUniversalTime() < since.AddSeconds(1))
                    {
                        Close(response, 304);
                        return;
                    }
                    CloudStandIn.Write(response, JsonConvert.SerializeObject(settings));
                    return;
                case "POST printagent/agents":
                    Agents.Enqueue(JsonConvert.DeserializeObject<Agent>(body));
                    CloudStandIn.Write(response, JsonConvert.SerializeObject(new ReportAgentResponse()));
                    return;
                case "POST printagent/jobs":
                case "POST printagent/jobs/batch":
                    foreach (var job in path.EndsWith("batch") ? JsonConvert.DeserializeObject<Job[]>(body) : new[] { JsonConvert.DeserializeObject<Job>(body) })
                    {
                        Jobs.Enqueue(job);
                        // The service tells the cloud nothing of a direct release but this report: the job leaves the cloud's lists.
                        if (job.Transaction?.Type == TransactionType.DirectReleaseComplete)
                            _cloud?.DeleteUserJobs(null, job.Identifier);
                    }
                    response.Headers["X-EVRITRO-SETTINGS-LAST-MODIFIED"] = Settings.DateSettingsUpdated.ToUniversalTime().ToString("R", CultureInfo.InvariantCulture);
                    Close(response, 200);
                    return;
                case "GET printagent/jobs":
                    CloudStandIn.Write(response, JsonConvert.SerializeObject(Jobs));
                    return;
                case "GET printagent/publicapis":
                    CloudStandIn.Write(response, JsonConvert.SerializeObject(PublicApis));
                    return;
                default:
                    Close(response, 404);
                    return;
            }
        }

        private static void Close(HttpListenerResponse response, int statusCode)
        {
            response.StatusCode = statusCode;
            response.Close();
        }
    }
}
