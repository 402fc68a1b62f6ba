using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Snmp;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Builds the agent's Job from the job XML and the logical printer XML of a tracked print, and
    /// prepares jobs for posting. Element names are matched ignoring case; missing ones stay empty.
    /// Job XML: &lt;Job&gt; Identifier, DocumentName, UserName, Domain, FullName, Application,
    /// SubmittedTime, Pages, Copies &lt;/Job&gt;. Printer XML: &lt;Printer&gt; Name, Driver,
    /// Port (the queue's device URI) &lt;/Printer&gt;.
    /// </summary>
    public static class JobParser
    {
        /// <summary>
        /// The device URI scheme of the secure print queue (the paagent backend).
        /// </summary>
        public const string SecurePrintScheme = "paagent";

        public static Job CreateJob(string jobXml, string printerXml, DocumentNameMappings docNameMappings, InformationProtection infoProtection, bool includeDetail, bool trimEmptyStrings)
        {
            var jobElement = XElement.Parse(jobXml);
            var printerElement = XElement.Parse(printerXml);

            var userName = Value(jobElement, "UserName");
            var domain = Value(jobElement, "Domain");
            var job = new Job
            {
                Identifier = Guid.TryParse(Value(jobElement, "Identifier"), out var id) ? id : Guid.NewGuid(),
                SubmittedTime = DateTime.TryParse(Value(jobElement, "SubmittedTime"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var submitted) ? submitted : DateTime.UtcNow,
                SourceMachine = Environment.MachineName,
                DocumentName = Value(jobElement, "DocumentName"),
                Pages = int.TryParse(Value(jobElement, "Pages"), out var pages) ? pages : 0,
                Copies = int.TryParse(Value(jobElement, "Copies"), out var copies) ? copies : 1,
                User = new User
                {
                    Name = userName,
                    // A user without a domain is a local account of this machine.
                    Domain = string.IsNullOrEmpty(domain) ? Environment.MachineName : domain,
                    IsLocal = string.IsNullOrEmpty(domain) || string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase),
                    FullName = Value(jobElement, "FullName"),
                },
                // root and the "_" service accounts print for the system, not for a person.
                FromSystemUser = string.IsNullOrEmpty(userName) || userName == "root" || userName.StartsWith("_", StringComparison.Ordinal),
                Printer = new Printer
                {
                    Name = Value(printerElement, "Name"),
                    Driver = Value(printerElement, "Driver"),
                    Destination = CreateDestination(Value(printerElement, "Port")),
                },
            };

            // The document name mappings name the application ahead of what the job XML says.
            var application = docNameMappings?.GetApplication(job.DocumentName) ?? Value(jobElement, "Application");
            job.Application = string.IsNullOrEmpty(application) ? null : new Application { Name = application };
            job.IsSecurePrint = (Value(printerElement, "Port") ?? "").StartsWith(SecurePrintScheme + ":", StringComparison.OrdinalIgnoreCase);
            if (includeDetail)
            {
                job.DiagnosticDetail = jobXml;
            }

            // A secure print job goes to the local service with its user intact; the service's
            // report of the release is protected when it is posted (JobUploadProcessing).
            if (!job.IsSecurePrint)
            {
                TrimJob(job, infoProtection, trimEmptyStrings);
            }

            Logger.Log("[JobParser.CreateJob] Job '{0}' on '{1}' ({2})", job.Identifier, job.Printer.Name, job.Printer.Destination.Type);
            return job;
        }

        /// <summary>
        /// Asks the network device for its model and serial number when SNMP is enabled; a device
        /// that does not answer leaves the destination as it is.
        /// </summary>
        public static void CollectSnmpInfo(Destination destination)
        {
            var host = destination?.Network?.IPAddress ?? destination?.Network?.Hostname;
            var snmp = SettingsManager.Instance.Settings.SNMP;
            if (string.IsNullOrEmpty(host) || snmp == null || !snmp.Enabled)
            {
                return;
            }

            try
            {
                var configuration = SnmpConfigurationsManager.Instance.Configuration;
                var protocol = configuration.SnmpConfiguration.ProtocolConfigurations.FirstOrDefault();
                var asset = new Asset(new SnmpAssetAddress(host, snmp.Port, protocol));
                var data = AssetDataCollectorProfileFactory.Factory.Profile("Printer").Collect(asset, configuration, new CancellationTokenSource(snmp.TimeoutInMilliseconds));
                if (data != null && (data.HasValueFor("Model") || data.HasValueFor("SerialNumber")))
                {
                    destination.SNMP = new SnmpInfo
                    {
                        Model = data.HasValueFor("Model") ? Convert.ToString(data["Model"]) : null,
                        SerialNumber = data.HasValueFor("SerialNumber") ? Convert.ToString(data["SerialNumber"]) : null,
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[JobParser.CollectSnmpInfo] Failed for '{0}' - {1}", host, ex.Message);
            }
        }

        /// <summary>
        /// Keeps the OpenID login email the job carries as the user's email, since trimming clears
        /// the job's own field.
        /// </summary>
        public static void ApplyOpenIdEmail(Job job)
        {
            if (job?.User != null && !string.IsNullOrEmpty(job.OpenIdLoginEmail))
            {
                job.User.Email = job.OpenIdLoginEmail;
            }
        }

        public static void TrimJob(Job job, InformationProtection informationProtection, bool trimEmptyStrings)
        {
            new JobTrimmer(informationProtection, trimEmptyStrings).Trim(job);
        }

        private static Destination CreateDestination(string deviceUri)
        {
            if (string.IsNullOrEmpty(deviceUri) || !Uri.TryCreate(deviceUri, UriKind.Absolute, out var uri))
            {
                return new Destination { Type = DestinationType.Unknown, Port = deviceUri };
            }

            var destination = new Destination { Port = deviceUri };
            switch (uri.Scheme.ToLowerInvariant())
            {
                case "ipp":
                case "ipps":
                case "http":
                case "https":
                case "socket":
                case "lpd":
                    destination.Type = DestinationType.Network;
                    destination.Network = IPAddress.TryParse(uri.Host, out _)
                        ? new Network { IPAddress = uri.Host }
                        : new Network { Hostname = uri.Host };
                    break;
                case "file":
                    // Output thrown away (/dev/null) is not a print.
                    destination.Type = uri.AbsolutePath == "/dev/null" ? DestinationType.Ignore : DestinationType.File;
                    break;
                case "fax":
                    destination.Type = DestinationType.Fax;
                    break;
                case "usb":
                case "serial":
                case "parallel":
                    destination.Type = DestinationType.Local;
                    break;
                default:
                    destination.Type = DestinationType.Unknown;
                    break;
            }

            return destination;
        }

        private static string Value(XElement parent, string name)
        {
            return parent.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value;
        }
    }
}
