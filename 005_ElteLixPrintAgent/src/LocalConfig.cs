/*
 * Holds the agent's machine configuration on top of an abstract key-value store, through one
 * lazily created shared instance. Server details are plain properties that Load fills from the
 * Main store and SaveServerDetails writes back key by key; paths, deployment type and version are
 * instead read from the store on every access. Empty stored strings read as null, booleans are
 * stored as the text "True" or "False", and the proxy password is stored protected but held in
 * clear text in memory. The machine guid and the last job post time go straight to the store when
 * read or written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// The machine's agent configuration. Values are read from the key-value store when the
    /// configuration is created; setters change only the copy in memory until SaveServerDetails
    /// writes the server details back. Keys are the ones the service's Registry reads.
    /// </summary>
    public abstract class LocalConfig
    {
        /// <summary>
        /// Guards both the creation of the shared instance and PrepareMachineGuid's
        /// read-then-write, so two threads cannot each save a different new guid.
        /// </summary>
        private static readonly object LockObj = new object();
        private static LocalConfig _current;

        public static LocalConfig Current
        {
            get
            {
                lock (LockObj)
                {
                    // Created on the first read; later reads return the same LocalConfigImpl, so
                    // values changed through its setters are seen by every caller.
                    return _current ?? (_current = new LocalConfigImpl());
                }
            }
        }

        /// <summary>
        /// Every read and write goes through this store; only LastJobPostedTime uses
        /// StorageType.Volatile, everything else uses StorageType.Main.
        /// </summary>
        protected abstract IKeyValueStorage Storage { get; }

        #region server details
        public string ServerUrl { get; set; }
        public string OpMode { get; set; }
        public string BpServerlessUrl { get; set; }
        public bool BpServerlessCopy { get; set; }
        public bool EnforceCertificateValidation { get; set; }
        public CommunicationProtocolVersion ServerProtocolVersion { get; set; }
        public PublicApi[] PublicApis { get; set; }
        public string CustomizedDomain { get; set; }
        public string SecurePrinterName { get; set; }
        public string DefaultDataPrivacyRegion { get; set; }
        public bool? IppSecureQueueEnabled { get; set; }
        public string IppSecureQueueOptions { get; set; }
        public string InitialLocation { get; set; }
        public string InitialLocationName { get; set; }
        public bool? RefreshAgedPolicyOnPrint { get; set; }
        public Uri ProxyUrl { get; set; }
        public bool ProxyBypassEnabled { get; set; }
        public string ProxyUsername { get; set; }
        /// <summary>
        /// Plain text in memory; stored protected with SecurityUtil.Protect.
        /// </summary>
        public string ProxyPassword { get; set; }
        #endregion

        #region paths
        /// <summary>
        /// These read the store on each access, so they are unaffected by Load, setters or
        /// SaveServerDetails.
        /// </summary>
        public string BaseInstallPath => Storage.ReadString(StorageType.Main, "BaseInstallPath");
        public string ApplicationDataPath => Storage.ReadString(StorageType.Main, "ApplicationDataPath");
        /// <summary>
        /// If the store gives null for ApplicationDataPath, Path.Combine throws
        /// ArgumentNullException here and in the other derived paths.
        /// </summary>
        public string SettingsCachePath => Path.Combine(ApplicationDataPath, "SettingsCache");
        public string RegistrationPath => Path.Combine(ApplicationDataPath, "Registration");
        public string UpdatesPath => Path.Combine(ApplicationDataPath, "Updates");
        public string UpdatesWorkingPath => Path.Combine(UpdatesPath, "Working");
        /// <summary>
        /// Example: a BaseInstallPath of "base" gives "base/PrintScout/Deployment" with the
        /// platform's directory separator.
        /// </summary>
        public string DeploymentPath => Path.Combine(BaseInstallPath, "PrintScout", "Deployment");
        #endregion

        #region machine
        /// <summary>
        /// Fixed answers for this platform: a Mac agent, not a print server, with no scheduled
        /// export or directory monitoring.
        /// </summary>
        public PrintAgentType PrintAgentType => PrintAgentType.Mac;
        public string DeploymentType => Storage.ReadString(StorageType.Main, "DeploymentType");
        public bool IsPrintServer => false;
        public bool ScheduledExportEnabled => false;
        public bool MonitorDirectoryEnabled => false;

        /// <summary>
        /// The installed version; null when the store holds none.
        /// </summary>
        public Version CurrentVersion => Version.TryParse(Storage.ReadString(StorageType.Main, "ClientVersion"), out var version) ? version : null;

        /// <summary>
        /// Null when no proxy is configured.
        /// </summary>
        public IWebProxy WebProxy
        {
            get
            {
                if (ProxyUrl == null) return null;
                // A new proxy is built on each read, so changes to the proxy properties show on
                // the next read; the second argument makes local addresses bypass it when
                // ProxyBypassEnabled is true.
                var proxy = new WebProxy(ProxyUrl, ProxyBypassEnabled);
                // Without a user name no credentials are attached, even if a password is held.
                if (!string.IsNullOrEmpty(ProxyUsername))
                {
                    proxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
                }
                return proxy;
            }
        }

        /// <summary>
        /// Modes are compared exactly and case-sensitively; a null or other OpMode makes both
        /// checks false.
        /// </summary>
        public bool IsBlueprintOperatingMode() => OpMode == "Blueprint";
        public bool IsBlueprintServerlessOperatingMode() => OpMode == "BlueprintServerless";
        /// <summary>
        /// These platform checks are fixed to false.
        /// </summary>
        public bool IsVdiImage() => false;
        public bool MachineRequiresReboot() => false;
        /// <summary>
        /// Only the exact text "True" turns automatic updates off; "true" or "1" leave them on.
        /// </summary>
        public bool AutomaticUpdateDisabled() => Storage.ReadString(StorageType.Main, "AutomaticUpdateDisabled") == "True";

        /// <summary>
        /// The platform reports no faults of its own, so the values passed in stay as they are.
        /// </summary>
        public void GetFaultStatus(ref int faulted, ref string status)
        {
        }

        /// <summary>
        /// Returns the machine guid kept in the store. When none is kept, the given one (or a new
        /// one) is saved and returned. An unparsable stored value throws with throwIfInvalid and is
        /// replaced otherwise.
        /// </summary>
        public Guid PrepareMachineGuid(string machineGuid = null, bool throwIfInvalid = false)
        {
            // The lock makes the read, the check and the write one step, so concurrent callers get
            // the same guid.
            lock (LockObj)
            {
                var stored = Storage.ReadString(StorageType.Main, "MachineGuid");
                // A valid stored guid wins, and the machineGuid argument is then ignored.
                if (Guid.TryParse(stored, out var result))
                {
                    return result;
                }

                // An empty or missing value is not treated as invalid; only non-empty unparsable
                // text throws, and only when throwIfInvalid is set.
                if (!string.IsNullOrEmpty(stored) && throwIfInvalid)
                {
                    throw new InvalidOperationException("Invalid MachineGuid '" + stored + "'");
                }

                // Example: stored "abc" with throwIfInvalid false and machineGuid null gives a
                // fresh guid that overwrites "abc".
                if (!Guid.TryParse(machineGuid, out result))
                {
                    result = Guid.NewGuid();
                }

                // Saved in Guid's default "D" form, which the TryParse above reads back on the
                // next call.
                Storage.WriteString(StorageType.Main, "MachineGuid", result.ToString());
                Logger.Log("[LocalConfig.PrepareMachineGuid] MachineGuid saved");
                return result;
            }
        }

        public DateTime? GetLastJobPostedTime()
        {
            // Null when nothing is stored or the text does not parse; RoundtripKind restores the
            // Kind that the "o" format wrote.
            return DateTime.TryParse(Storage.ReadString(StorageType.Volatile, "LastJobPostedTime"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : (DateTime?)null;
        }

        public void SetLastJobPostedTime(DateTime time)
        {
            // The round-trip "o" format keeps full precision and the time zone marker, so the
            // getter reads back the same instant.
            Storage.WriteString(StorageType.Volatile, "LastJobPostedTime", time.ToString("o", CultureInfo.InvariantCulture));
        }
        #endregion

        #region load and save
        /// <summary>
        /// Example: "A=x=y" gives Name "A" and Endpoint "x=y"; "=x" is skipped because IndexOf
        /// gives 0, so no name is empty; a null array gives an empty result.
        /// </summary>
        public static PublicApi[] ParsePublicApis(string[] entries)
        {
            // Entries without '=' are skipped; the endpoint is everything after the first '='.
            return (entries ?? new string[0])
                .Where(entry => entry.IndexOf('=') > 0)
                .Select(entry => new PublicApi { Name = entry.Substring(0, entry.IndexOf('=')), Endpoint = entry.Substring(entry.IndexOf('=') + 1) })
                .ToArray();
        }

        /// <summary>
        /// Resets the values an installer page asks for, before they are read again.
        /// </summary>
        public void ClearUiValues()
        {
            // Only the installer-page values are reset; server URL, operating mode and the other
            // details keep what Load or the setters gave them.
            ProxyUrl = null;
            ProxyBypassEnabled = false;
            ProxyUsername = null;
            ProxyPassword = null;
            CustomizedDomain = null;
            SecurePrinterName = null;
            IppSecureQueueEnabled = null;
            IppSecureQueueOptions = null;
        }

        /// <summary>
        /// Overwrites every server detail with what the Main store holds, discarding unsaved setter
        /// changes; unset or unparsable values fall back to the defaults written inline.
        /// </summary>
        protected void Load()
        {
            ServerUrl = Read("ServerUrl");
            OpMode = Read("OperatingMode");
            BpServerlessUrl = Read("BpServerlessUrl");
            // Only the exact text "True" reads as true, matching the "True"/"False" that
            // SaveServerDetails writes.
            BpServerlessCopy = Read("BpServerlessCopy") == "True";
            EnforceCertificateValidation = Read("EnforceCertificateValidation") == "True";
            // This Enum.TryParse overload is case-sensitive and also accepts a numeric string;
            // anything else falls back to V1.
            ServerProtocolVersion = Enum.TryParse(Read("ServerProtocolVersion"), out CommunicationProtocolVersion version) ? version : CommunicationProtocolVersion.V1;
            // Example: stored "A=x|B=y" gives two PublicApi entries; an unset key skips Split, and
            // ParsePublicApis returns an empty array.
            PublicApis = ParsePublicApis(Read("PublicAPIs")?.Split('|'));
            CustomizedDomain = Read("CustomizedDomain");
            SecurePrinterName = Read("SecurePrinterName");
            DefaultDataPrivacyRegion = Read("DefaultDataPrivacyRegion");
            // bool.TryParse accepts "True" or "False" in any letter case; unset or other text
            // leaves null, which SaveServerDetails writes back as null.
            IppSecureQueueEnabled = bool.TryParse(Read("IppSecureQueueEnabled"), out var ippEnabled) ? ippEnabled : (bool?)null;
            IppSecureQueueOptions = Read("IppSecureQueueOptions");
            InitialLocation = Read("InitialLocation");
            InitialLocationName = Read("InitialLocationName");
            // Only "True" gives true; anything else gives null, not false, so the "False" written
            // for null or false loads back as null.
            RefreshAgedPolicyOnPrint = Read("RefreshAgedPolicyOnPrint") == "True" ? true : (bool?)null;
            // A relative or malformed proxy URL is dropped, which also makes WebProxy return null.
            ProxyUrl = Uri.TryCreate(Read("ProxyUrl"), UriKind.Absolute, out var proxyUrl) ? proxyUrl : null;
            ProxyBypassEnabled = Read("ProxyBypassEnabled") == "True";
            ProxyUsername = Read("ProxyUsername");
            // Cleared first, so a failed unprotect leaves null rather than a password from an
            // earlier load.
            ProxyPassword = null;
            var protectedPassword = Read("ProxyPassword");
            if (!string.IsNullOrEmpty(protectedPassword))
            {
                try
                {
                    ProxyPassword = SecurityUtil.Unprotect(protectedPassword);
                }
                catch (Exception ex)
                {
                    // The failure is only logged; Load carries on and the password stays null.
                    Logger.LogError("[LocalConfig.Load] Cannot unprotect the proxy password - {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the server details to the store, where the service reads them.
        /// </summary>
        public void SaveServerDetails()
        {
            // Every server detail is written, null values included, so the store ends up matching
            // memory key for key.
            Write("ServerUrl", ServerUrl);
            Write("OperatingMode", OpMode);
            Write("BpServerlessUrl", BpServerlessUrl);
            Write("BpServerlessCopy", BpServerlessCopy ? "True" : "False");
            Write("EnforceCertificateValidation", EnforceCertificateValidation ? "True" : "False");
            // The protocol version is written by the same method callers use to save it on its
            // own.
            UpdateServerProtocolVersion();
            // Joins the "Name=Endpoint" pairs with '|', the form Load splits; an empty array
            // writes an empty string.
            Write("PublicAPIs", PublicApis == null ? null : string.Join("|", PublicApis.Select(api => api.Name + "=" + api.Endpoint)));
            Write("CustomizedDomain", CustomizedDomain);
            Write("SecurePrinterName", SecurePrinterName);
            Write("DefaultDataPrivacyRegion", DefaultDataPrivacyRegion);
            Write("IppSecureQueueEnabled", IppSecureQueueEnabled?.ToString());
            Write("IppSecureQueueOptions", IppSecureQueueOptions);
            Write("InitialLocation", InitialLocation);
            Write("InitialLocationName", InitialLocationName);
            // Null and false both save as "False".
            Write("RefreshAgedPolicyOnPrint", RefreshAgedPolicyOnPrint == true ? "True" : "False");
            Write("ProxyUrl", ProxyUrl?.ToString());
            Write("ProxyBypassEnabled", ProxyBypassEnabled ? "True" : "False");
            Write("ProxyUsername", ProxyUsername);
            // A null or empty password is stored as an empty string, which Read turns into null,
            // so Load sees no password.
            Write("ProxyPassword", string.IsNullOrEmpty(ProxyPassword) ? "" : SecurityUtil.Protect(ProxyPassword));
            Logger.Log("[LocalConfig.SaveServerDetails] Server details saved");
        }

        public void UpdateServerProtocolVersion()
        {
            // Written by name, for example "V1", which Load's Enum.TryParse reads back.
            Write("ServerProtocolVersion", ServerProtocolVersion.ToString());
        }

        private string Read(string key)
        {
            // The installer writes settings it leaves unset as empty strings; they read as null.
            var value = Storage.ReadString(StorageType.Main, key);
            // Every Load read goes through here, so an empty string and a missing key are treated
            // the same for every setting.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private void Write(string key, string value)
        {
            // Writes go only to the Main store; the Volatile store is written only by
            // SetLastJobPostedTime.
            Storage.WriteString(StorageType.Main, key, value);
        }
        #endregion
    }
}
