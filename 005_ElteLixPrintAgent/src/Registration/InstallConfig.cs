/*
 * Moves an agent's registration and its server, proxy and queue settings through INI-style
 * "key=value" files. WriteInstallConfigFile reads LocalConfig.Current and the registration's
 * customer and secure keys, and it encrypts the secret values with SecurityUtil.
 * ReadInstallConfigFile reverses this: it decrypts with a password read next to the file, checks
 * the required entries, pushes the values into LocalConfig.Current, and builds a new
 * AgentRegistration. ReadInstallSetupFile reads the simpler Setup.ini and overrides only the keys
 * it finds. Both readers change the shared LocalConfig.Current, so they affect the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;
using CustomerKey = ElteLix.SecurePullPrint.Service.CustomerKey;

namespace ElteLix.PrintAgent.Registration
{
    public static class InstallConfig
    {
        public const string CustomerSecretFileName = "CustomerSecret.dat";
        public const string InstallConfigFileName = "InstallConfig.ini";
        public const string InstallSetupFileName = "Setup.ini";
        /// <summary>
        /// Computed when the class is first used, so LocalConfig.Current must already be usable at
        /// that point.
        /// </summary>
        private static readonly string LocalInstallerFolderFile = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, "InstallationSource.txt");
        /// <summary>
        /// The installation source is read at most once and then cached, so later changes to the
        /// file are not seen.
        /// </summary>
        private static readonly Lazy<string> _installationSourcePath = new Lazy<string>(GetInstallationSourcePath);
        
        /// <summary>
        /// Write the INI entry to the text writer, orderly and consistently
        /// </summary>
        private static void WriteIniEntry(TextWriter writer, string name, object value)
        {
            // A null value is written as an empty string, giving "Name=".
            writer.WriteLine("{0}={1}", name, value);
        }

        /// <summary>
        /// The checks run before the file is opened, so a missing customer key, secure key or
        /// server URL throws without creating or truncating the target file. Without a filePath,
        /// the file goes to the deployment folder.
        /// </summary>
        public static void WriteInstallConfigFile(AgentRegistration registration, string filePath = null)
        {
            SecurePullPrintIdentity spp = registration?.SppIdentity;
            if (registration.CustomerKey == null)
            {
                throw new InvalidOperationException("CustomerKey not found");
            }

            if ((spp == null) || (spp.SiteKey == null) || (spp.PrivateRsaKey == null))
            {
                throw new InvalidOperationException("SecureKey not found");
            }

            if (string.IsNullOrEmpty(LocalConfig.Current.ServerUrl))
            {
                throw new InvalidOperationException("ServerUrl not found");
            }

            if (filePath == null)
            {
                filePath = InstallConfigFilePath;
            }

            var folder = Path.GetDirectoryName(filePath);
            Utilities.EnsureFolderCreated(folder);

            using (var writer = new StreamWriter(filePath))
            {
                var customerKey = registration.CustomerKey;
                // The delegate is only evaluated when Encrypt calls it. It supplies the site
                // password only for the "SitePassword" encryption method, and null otherwise.
                Func<string> passphrase = () => customerKey.CustomerSecretsEncryptionMethod == "SitePassword" ? customerKey.SitePassword : null;
                // An empty proxy password is written as an empty value without encryption, and the
                // reader then decrypts that empty value.
                var encryptedProxyPassword = string.IsNullOrEmpty(LocalConfig.Current.ProxyPassword) ? "" : SecurityUtil.Encrypt(LocalConfig.Current.ProxyPassword, passphrase);

                writer.WriteLine("[InstallConfig]");
                // The consumer credentials are written as stored, without SecurityUtil.Encrypt,
                // whereas the site key and RSA key below are encrypted.
                WriteIniEntry(writer, "ConsumerCredentialsKey", customerKey.ConsumerCredentialsKey);
                WriteIniEntry(writer, "ConsumerCredentialsSecret", customerKey.ConsumerCredentialsSecret);
                WriteIniEntry(writer, "SecurePullPrintSiteKey", SecurityUtil.Encrypt(spp.SiteKey, passphrase));
                WriteIniEntry(writer, "SecurePullPrintRsaKey", SecurityUtil.Encrypt(spp.PrivateRsaKey, passphrase));
                WriteIniEntry(writer, "CustomerDisplayName", customerKey.DisplayName);
                WriteIniEntry(writer, "CustomerId", customerKey.Customer);
                WriteIniEntry(writer, "ProxyPassword", encryptedProxyPassword);
                WriteIniEntry(writer, "ProxyUrl", LocalConfig.Current.ProxyUrl != null ? LocalConfig.Current.ProxyUrl.ToString() : "");
                WriteIniEntry(writer, "ProxyBypassEnabled", LocalConfig.Current.ProxyBypassEnabled ? "true" : "false");
                WriteIniEntry(writer, "ProxyUsername", LocalConfig.Current.ProxyUsername ?? "");
                WriteIniEntry(writer, "SecurePrinterName", LocalConfig.Current.SecurePrinterName ?? "");
                WriteIniEntry(writer, "ServerUrl", LocalConfig.Current.ServerUrl);
                WriteIniEntry(writer, "EnforceCertificateValidation", LocalConfig.Current.EnforceCertificateValidation ? "true" : "false");
                WriteIniEntry(writer, "ServerProtocolVersion", LocalConfig.Current.ServerProtocolVersion.ToString());
                WriteIniEntry(writer, "DefaultDataPrivacyRegion", LocalConfig.Current.DefaultDataPrivacyRegion);

                // Optional entries are written only when set. For each missing key, the reader
                // keeps its default or leaves LocalConfig untouched.
                if (!string.IsNullOrEmpty(LocalConfig.Current.CustomizedDomain))
                {
                    var encryptedCustomizedDomain = SecurityUtil.Encrypt(LocalConfig.Current.CustomizedDomain, passphrase);
                    WriteIniEntry(writer, "CustomizedDomainEncrypted", encryptedCustomizedDomain);
                }
                
                if (LocalConfig.Current.PublicApis != null)
                {
                    // Each API becomes "Name=Endpoint" joined by '|'. The reader splits a line
                    // only at its first '=', so the key stays "publicapis" and the later '=' signs
                    // stay in the value.
                    WriteIniEntry(writer, "PublicApis", string.Join("|", LocalConfig.Current.PublicApis.Select(api => api.Name + "=" + api.Endpoint)));
                }

                if (!string.IsNullOrEmpty(customerKey.SitePassword))
                {
                    WriteIniEntry(writer, "SitePassword", SecurityUtil.Encrypt(customerKey.SitePassword, passphrase));
                }

                if (LocalConfig.Current.IppSecureQueueEnabled != null)
                {
                    // The nullable bool's ToString gives "True" or "False", which the reader
                    // compares without regard to case.
                    WriteIniEntry(writer, "IppSecureQueueEnabled", LocalConfig.Current.IppSecureQueueEnabled.Value.ToString());
                    WriteIniEntry(writer, "IppSecureQueueOptions", LocalConfig.Current.IppSecureQueueOptions);
                }
                
                if (LocalConfig.Current.InitialLocation != null)
                {
                    WriteIniEntry(writer, "InitialLocation", LocalConfig.Current.InitialLocation);
                    WriteIniEntry(writer, "InitialLocationName", LocalConfig.Current.InitialLocationName);
                }

                if (LocalConfig.Current.RefreshAgedPolicyOnPrint.GetValueOrDefault())
                {
                    WriteIniEntry(writer, "RefreshAgedPolicyOnPrint", "true");
                }
            }
        }

        /// <summary>
        /// Only keys with a non-empty value override LocalConfig, so missing keys keep whatever
        /// values were already there. Unless runningSilent is set, the UI values are cleared first.
        /// </summary>
        public static void ReadInstallSetupFile(string filePath, bool runningSilent)
        {
            using (var reader = new StreamReader(filePath, true))
            {
                if (!runningSilent)
                    LocalConfig.Current.ClearUiValues();

                string operatingMode = "";
                string serverUrl = "";
                string bpServerlessUrl = "";
                string customizedDomain = "";
                string securePrinter = "";
                string bpServerlessCopy = "";
                string enforceCertificateValidation = "";
                string ippSecureQueueEnabled = "";
                string ippSecureQueueOptions = "";

                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    int eqPos = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped, such as section headers
                    // and blank lines. Keys are trimmed and lower-cased, so they match in any
                    // case, and a key that repeats keeps its last value.
                    if (eqPos > 0)
                    {
                        string key = line.Substring(0, eqPos).Trim().ToLowerInvariant();
                        string value = line.Substring(eqPos + 1).Trim();

                        switch (key)
                        {
                            // Reached only when the key is all whitespace, as in "  =x".
                            case "":
                                break;

                            case "operatingmode":
                                operatingMode = value;
                                break;

                            case "serverurl":
                                serverUrl = value;
                                break;

                            case "bpserverlessurl":
                                bpServerlessUrl = value;
                                break;

                            case "domain":
                                customizedDomain = value;
                                break;

                            case "secureprintername":
                                securePrinter = value;
                                break;

                            case "bpserverlesscopy":
                                bpServerlessCopy = value;
                                break;

                            case "enforcecertificatevalidation":
                                enforceCertificateValidation = value;
                                break;

                            case "ippsecurequeueenabled":
                                ippSecureQueueEnabled = value;
                                break;

                            case "ippsecurequeueoptions":
                                ippSecureQueueOptions = value;
                                break;

                            default:
                                Logger.LogError("Ignoring unknown line in the Setup.ini file - " + line);
                                break;
                        }
                    }
                }

                if (!String.IsNullOrEmpty(operatingMode))
                {
                    LocalConfig.Current.OpMode = operatingMode;
                }

                if (!string.IsNullOrEmpty(serverUrl))
                {
                    LocalConfig.Current.ServerUrl = serverUrl;
                }

                if (!String.IsNullOrEmpty(bpServerlessUrl))
                {
                    // The given base URL gets the agent controller path appended; for example "X"
                    // becomes "X/eltelix/agentcontroller.svc/printscoutsrapi".
                    LocalConfig.Current.BpServerlessUrl = bpServerlessUrl + "/eltelix/agentcontroller.svc/printscoutsrapi";
                }

                if (!String.IsNullOrEmpty(enforceCertificateValidation))
                {
                    // "true" in any case gives true, and any other non-empty value gives false.
                    LocalConfig.Current.EnforceCertificateValidation = enforceCertificateValidation.ToLowerInvariant() == "true" ? true : false;
                }
                
                if (!String.IsNullOrEmpty(bpServerlessCopy))
                {
                    LocalConfig.Current.BpServerlessCopy = bpServerlessCopy.ToLowerInvariant() == "true" ? true : false;
                }

                if (!String.IsNullOrEmpty(customizedDomain))
                {
                    LocalConfig.Current.CustomizedDomain = customizedDomain;
                }

                if (!String.IsNullOrEmpty(securePrinter))
                {
                    // For example, "\"My Printer\"" becomes My Printer.
                    securePrinter = Regex.Replace(securePrinter, @"[\""\']", "").Trim(); // Just in case of rogue quotes
                    LocalConfig.Current.SecurePrinterName = securePrinter;
                }
                
                if (!String.IsNullOrEmpty(ippSecureQueueEnabled))
                {
                    LocalConfig.Current.IppSecureQueueEnabled = string.Equals(ippSecureQueueEnabled, "true", StringComparison.OrdinalIgnoreCase);
                }
                
                if (!String.IsNullOrEmpty(ippSecureQueueOptions))
                {
                    LocalConfig.Current.IppSecureQueueOptions = ippSecureQueueOptions;
                }
            }
        }

        /// <summary>
        /// The decryption password is read from the config file's own folder. UI values are always
        /// cleared before parsing, even if the file later fails the required-entry check.
        /// </summary>
        public static void ReadInstallConfigFile(string filePath, bool saveAll, out AgentRegistration registration)
        {
            var folder = Path.GetDirectoryName(filePath);

            var decryptPassword = CustomerSecretsEncryption.ReadInstallationPassword(folder);

            registration = new AgentRegistration();
           
            using (var reader = new StreamReader(filePath, true))
            {
                LocalConfig.Current.ClearUiValues();
                // try to be case-insensitive
                
                string serverUrl = "";
                string proxyUrl = "";
                // Some keys have defaults here: proxy bypass and certificate validation are
                // "false" and the protocol is "V1", used when those keys are absent.
                string proxyBypassEnabled = "false";
                string proxyUsername = "";
                string proxyPassword = "";
                string securePrinter = "";
                string customerId = "";
                string customerDisplayName = "";
                string ccKey = "";
                string ccSecret = "";
                string ptAgentKey = "";
                string rsaKey = "";
                string enforceCertificateValidation = "false";
                string serverProtocolVersion = "V1"; // Default to V1
                string publicApis = "";
                string customizedDomain = "";
                string sitePassword = null;
                string customerSecretsEncryptionMethod = null;
                string defaultDataPrivacyRegion = "";
                string ippSecureQueueEnabled = "";
                string ippSecureQueueOptions = "";
                string initialLocation = null;
                string initialLocationName = null;
                string refreshAgedPolicyOnPrint = "";

                Func<string> passphrase = () => decryptPassword;

                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    int eqPos = line.IndexOf('=');
                    if (eqPos > 0)
                    {
                        string key = line.Substring(0, eqPos).Trim().ToLowerInvariant();
                        string value = line.Substring(eqPos + 1).Trim();

                        switch (key)
                        {
                            case "":
                                break;

                            case "serverurl":
                                serverUrl = value;
                                break;

                            case "enforcecertificatevalidation":
                                enforceCertificateValidation = value;
                                break;

                            case "serverprotocolversion":
                                serverProtocolVersion = value;
                                break;

                            case "proxyurl":
                                proxyUrl = value;
                                break;

                            case "proxybypassenabled":
                                proxyBypassEnabled = value;
                                break;

                            case "proxyusername":
                                proxyUsername = value;
                                break;

                            case "proxypassword":
                                // Encrypted entries are decrypted as they are read. The password
                                // delegate returns the value read before the loop.
                                proxyPassword = SecurityUtil.Decrypt(value, passphrase, false);
                                break;

                            case "secureprintername":
                                securePrinter = Regex.Replace(value, @"[\""\']", "").Trim(); // Just in case of rogue quotes
                                break;

                            case "customerid":
                                customerId = value;
                                break;

                            case "customerdisplayname":
                                customerDisplayName = value;
                                break;

                            case "consumercredentialskey":
                                ccKey = value;
                                break;

                            case "consumercredentialssecret":
                                ccSecret = value;
                                break;

                            case "securepullprintsitekey":
                                ptAgentKey = SecurityUtil.Decrypt(value, passphrase, false);
                                break;

                            case "securepullprintrsakey":
                                rsaKey = SecurityUtil.Decrypt(value, passphrase, false);
                                // The encryption method is taken from the stored RSA key's
                                // encrypted text, and it is kept on the resulting CustomerKey.
                                customerSecretsEncryptionMethod = SecurityUtil.GetEncryptionMethod(value);
                                break;

                            case "publicapis":
                                publicApis = value;
                                break;

                            case "sitepassword":
                                sitePassword = SecurityUtil.Decrypt(value, passphrase, true);
                                break;
                                
                            case "customizeddomainencrypted":
                                customizedDomain = SecurityUtil.Decrypt(value, passphrase, false);
                                break;
                                
                            case "defaultdataprivacyregion":
                                defaultDataPrivacyRegion = value;
                                break;
                                
                            case "ippsecurequeueenabled":
                                ippSecureQueueEnabled = value;
                                break;
                            
                            case "ippsecurequeueoptions":
                                ippSecureQueueOptions = value;
                                break;
                                
                            case "initiallocation":
                                initialLocation = value;
                                break;
                            
                            case "initiallocationname":
                                initialLocationName = value;
                                break;

                            case "refreshagedpolicyonprint":
                                refreshAgedPolicyOnPrint = value;
                                break;

                            default:
                                Logger.LogError("Ignoring unknown line in the InstallConfig.ini file - {0}", line);
                                break;
                        }
                    }
                }

                // These four entries are required, and an empty value counts as missing.
                if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(ccKey) || string.IsNullOrEmpty(ccSecret) || string.IsNullOrEmpty(customerId))
                {
                    throw new ApplicationException("The Configuration file does not contain all the expected entries.");
                }

                Uri url;
                // An empty or malformed proxy URL becomes null instead of throwing.
                LocalConfig.Current.ProxyUrl = Uri.TryCreate(proxyUrl, UriKind.Absolute, out url) ? url : null;
                // These two comparisons are case-sensitive: only lowercase "true" enables them.
                LocalConfig.Current.ProxyBypassEnabled = proxyBypassEnabled == "true";
                LocalConfig.Current.ProxyUsername = proxyUsername;
                LocalConfig.Current.ProxyPassword = proxyPassword;
                if (!string.IsNullOrEmpty(securePrinter))
                {
                    LocalConfig.Current.SecurePrinterName = securePrinter;
                }
                LocalConfig.Current.ServerUrl = serverUrl;
                LocalConfig.Current.EnforceCertificateValidation = (enforceCertificateValidation == "true");
                // Enum.Parse here is case-sensitive and throws on an unknown name. The proxy and
                // server settings above have already been applied when that happens.
                LocalConfig.Current.ServerProtocolVersion = (CommunicationProtocolVersion)Enum.Parse(typeof(CommunicationProtocolVersion), serverProtocolVersion);
                // With no PublicApis entry, the empty string splits into one empty element, which
                // ParsePublicApis receives.
                LocalConfig.Current.PublicApis = LocalConfig.ParsePublicApis(publicApis.Split('|'));
                LocalConfig.Current.CustomizedDomain = customizedDomain;
                LocalConfig.Current.DefaultDataPrivacyRegion = defaultDataPrivacyRegion;
                // A value of "true" or "false" in any case sets the IPP queue state. Any other
                // value or a missing key leaves LocalConfig as it was.
                if (string.Equals(ippSecureQueueEnabled, "true", StringComparison.OrdinalIgnoreCase))
                {
                    LocalConfig.Current.IppSecureQueueEnabled = true;
                    LocalConfig.Current.IppSecureQueueOptions = ippSecureQueueOptions;
                }
                if (string.Equals(ippSecureQueueEnabled, "false", StringComparison.OrdinalIgnoreCase))
                {
                    LocalConfig.Current.IppSecureQueueEnabled = false;
                    LocalConfig.Current.IppSecureQueueOptions = "";
                }
                if (!string.IsNullOrEmpty(initialLocation))
                {
                    LocalConfig.Current.InitialLocation = initialLocation;
                }
                if (!string.IsNullOrEmpty(initialLocationName))
                {
                    LocalConfig.Current.InitialLocationName = initialLocationName;
                }
                if (string.Equals(refreshAgedPolicyOnPrint, "true", StringComparison.OrdinalIgnoreCase))
                {
                    LocalConfig.Current.RefreshAgedPolicyOnPrint = true;
                }

                registration.SetCustomerKey(new CustomerKey
                {
                    ConsumerCredentialsKey = ccKey,
                    ConsumerCredentialsSecret = ccSecret,
                    Customer = customerId,
                    DisplayName = customerDisplayName,
                    SitePassword = sitePassword,
                    IsRegistered = false,
                    CustomerSecretsEncryptionMethod = customerSecretsEncryptionMethod,
                });

                // MachineId is derived from the customer key just set on the registration, so
                // SetCustomerKey must run first.
                registration.SppIdentity.SetSecureKey(new SecureKey
                {
                    CustomerId = customerId,
                    MachineId = new AgentIdentity(registration.CustomerKey).AgentId,
                    SiteKey = ptAgentKey,
                    PrivateRsaKey = rsaKey,
                });

                // Without saveAll, the settings and keys exist only in memory.
                if (saveAll)
                {
                    LocalConfig.Current.SaveServerDetails();
                    registration.SaveKeys();
                }
            }
        }

        public static bool HaveInstallConfigFile
        {
            // Checks the deployment folder on each call, so the result follows the current
            // DeploymentPath.
            get { return File.Exists(InstallConfigFilePath); }
        }

        public static string InstallConfigFilePath
        {
            get { return Path.Combine(LocalConfig.Current.DeploymentPath, InstallConfigFileName); }
        }

        private static string GetInstallationSourcePath()
        {
            if (!File.Exists(LocalInstallerFolderFile)) return null;

            // Returns the file's trimmed text, or null when the file does not exist.
            return File.ReadAllText(LocalInstallerFolderFile).Trim().Trim();
        }

        public static string InstallationSourcePath
        {
            get { return _installationSourcePath.Value; }
        }
    }
}
