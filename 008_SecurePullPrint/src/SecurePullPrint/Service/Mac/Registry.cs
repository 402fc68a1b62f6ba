/*
 * Supplies agent settings on macOS, reading many of them from the shared KeyValueStorage on every
 * property access and falling back to fixed defaults when a stored value is missing or will not
 * parse. Many switches are hardcoded to false or null instead of being read. PublicApis is rebuilt
 * on each access from a pipe-separated stored string, and in Blueprint serverless mode it is
 * replaced by entries built from the serverless URL and WebSocket port. Reload refreshes the
 * storage, and because nothing here caches, later reads see the new values.
 */
namespace SecurePullPrint.Service.Mac
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using ElteLix.SecurePullPrint.Core;
	using ElteLix.SecurePullPrint.Service.OsSpecific;
	using ElteLix.PrintAgent;

	public class Registry : IRegistry
	{
		/// <summary>
		/// BpWebSocketPort falls back to this when the stored value is missing or not an integer.
		/// </summary>
		private const int DefaultBpSocketPort = 7777;
		/// <summary>
		/// Singleton taken once in the constructor; the storage-backed properties query it each
		/// time they are read.
		/// </summary>
		private KeyValueStorage storage;

		public Registry()
		{
			storage = KeyValueStorage.Instance;
		}

		public bool PrintServerHostSecureQueue => false;

		public string BlueprintMachineGuid => storage.ReadString(StorageType.Default, "MachineGuid");

		public string OperatingMode => storage.ReadString(StorageType.Default, "OperatingMode");

		public string BpServerlessUrl => storage.ReadString(StorageType.Default, "BpServerlessUrl");

		/// <summary>
		/// Example: a stored "8443" gives 8443, while null, empty or "abc" fail TryParse and give
		/// 7777.
		/// </summary>
		public int BpWebSocketPort => int.TryParse(storage.ReadString(StorageType.Default, "BpWebSocketPort"), out var port) ? port : DefaultBpSocketPort;

		/// <summary>
		/// Ordinal, case-sensitive comparison, so a stored "blueprint" does not count as Blueprint
		/// mode.
		/// </summary>
		public bool IsBlueprintMode => OperatingMode == "Blueprint";

		public bool IsBlueprintServerlessMode => OperatingMode == "BlueprintServerless";

		public bool IsBlueprintServerlessCopyMode => false;

		/// <summary>
		/// Follows serverless mode directly, so user authentication is on exactly when
		/// OperatingMode is "BlueprintServerless".
		/// </summary>
		public bool IsBlueprintAuthenticateUsersEnabled => IsBlueprintServerlessMode;

		public string CustomizedDomain => LocalConfig.Current.CustomizedDomain;

		public bool IsPrintServer => false;

		public bool PrintServerAsConnector => false;

		public bool WfhModeEnabled => false;

		public Dictionary<string, string> PublicApis => ReadPublicApis();

		/// <summary>
		/// Only the exact string "True" enables this; "true" or "1" leave it false.
		/// </summary>
		public bool EnforceCertificateValidation => storage.ReadString(StorageType.Default, "EnforceCertificateValidation") == "True";

		public bool ProxyBypassEnabled => storage.ReadString("ProxyBypassEnabled") == "True";

		/// <summary>
		/// Falsy values are turned into null.
		/// </summary>
		public string ProxyUrl
		{
			get
			{
				var result = storage.ReadString(StorageType.Default, "ProxyUrl");
				return string.IsNullOrEmpty(result) ? null : result;
			}
		}

		public string DefaultDataPrivacyRegion => storage.ReadString(StorageType.Default, "DefaultDataPrivacyRegion");

		public string SecurePrinterName => storage.ReadString(StorageType.Default, "SecurePrinterName");

		public string ProxyUsername => storage.ReadString(StorageType.Default, "ProxyUsername");

		public string ProxyPassword => storage.ReadString(StorageType.Default, "ProxyPassword");

		public string PrintScoutAppDataPath => storage.ReadString(StorageType.Default, "ApplicationDataPath");

		public bool LogsIncludeVerbose => false;

		/// <summary>
		/// Null when the stored value is missing or not a GUID, so callers must handle having no
		/// initial location.
		/// </summary>
		public Guid? InitialLocation => Guid.TryParse(storage.ReadString(StorageType.Default, "InitialLocation"), out var result) ? result : (Guid?)null;

		public bool IsSilentInstallMode { get; }

		public bool IppSecureQueueEnabled => false;

		public string IppSecureQueueOptions => null;

		/// <summary>
		/// Gives 0 when the stored value is missing or not an integer.
		/// </summary>
		public int SettingsUpdateFrequencyOverrideMins => int.TryParse(storage.ReadString(StorageType.Default, "SettingsUpdateFrequencyOverrideMins"), out var mins) ? mins : 0;

		/// <summary>
		/// Passes "0" as the read fallback, and a failed parse also yields 0.
		/// </summary>
		public int OfflineModeCacheTimeoutOverrideSecs => int.TryParse(storage.ReadString("OfflineModeCacheTimeoutOverrideSecs", "0"), out var mins) ? mins : 0;

		public string PrintScoutUiAppPath => Path.Combine(KeyValueStorage.BaseInstallPath, "PrintScout", "printscout-ui.app/Contents/Resources/app");

		/// <summary>
		/// Reloads the registry values into the key-value store
		/// </summary>
		public void Reload()
		{
			// Properties read storage on every access, so values read after this call reflect the
			// refreshed store.
			storage.Reload();
		}

		public bool IsPrintingOverHttpDisabled(string userSid = "S-1-5-21-230075819-566424420-3959479574-1495")
		{
			return storage.ReadString(StorageType.Default, "IsPrintingOverHttpDisabled") == "True";
		}

		public bool IsIppClientDisabled()
		{
			return false;
		}

		public void WriteJobTcpPortForPortMonitor(int port)
		{
			// Stored as a decimal string, e.g. 9100 becomes "9100".
			storage.WriteString(StorageType.Default, "JobTcpPortForPortMonitor", port.ToString());
		}

		public void WriteListeningPortForClients(int port)
		{
			storage.WriteString(StorageType.Default, "ListeningPortForClients", port.ToString());
		}

		public string GetCurrentUsersLocale()
		{
			return storage.ReadString(StorageType.Default, "CurrentUsersLocale");
		}

		public void SetCurrentUsersLocale(string locale)
		{
			storage.WriteString(StorageType.Default, "CurrentUsersLocale", locale);
		}

		public string GetAgentVersion()
		{
			return KeyValueStorage.Instance.ReadString("ClientVersion", "");
		}

		public bool? IsWindowsProtectedPrintEnabled()
		{
			return false;
		}

		public bool UseLocalIppServer => false;

		private Dictionary<string, string> ReadPublicApis()
		{
			Logger.Log($"[{nameof(Registry)}.{nameof(ReadPublicApis)}] Parsing PublicApis");

			var publicApis = new Dictionary<string, string>();

			var publicApi = storage.ReadString(StorageType.Default, "PublicAPIs");
			// When the key is absent, the empty dictionary is kept unless serverless mode replaces
			// it below.
			if (publicApi != null)
			{
				// Example: "Blueprint|LoginApi=x" drops "Blueprint" because it has no '=' and
				// yields {LoginApi: x}. Only the text between the first and second '=' is kept as
				// the value, and a repeated key makes ToDictionary throw ArgumentException.
				publicApis = publicApi.Split('|')
									  .Where(api => api.Contains("="))
									  .Select(api => api.Split('='))
									  .ToDictionary(parts => parts[0], parts => parts[1]);
			}

			// Serverless mode discards whatever was parsed from PublicAPIs.
			if (IsBlueprintServerlessMode)
			{
				publicApis = FakePublicApis(BpServerlessUrl, BpWebSocketPort);
			}

			return publicApis;
		}

		/// <summary>
		/// For Blueprint Serverless only
		/// Makes up PublicApis for Serverless so nothing breaks. Would otherwise look like this:
		/// Blueprint|CloudConnector=wss://localhost:7777/CloudConnector|PrintScoutSrApi=https://localhost|LoginApi=https://localhost/login|SecurePrintDashboardApi=https://localhost
		/// </summary>
		private static Dictionary<string, string> FakePublicApis(string serverlessUrl, int webSocketPort)
		{
			var uri = new Uri(serverlessUrl);
			return new Dictionary<string, string>()
			{
				{ "PrintScoutSrApi", serverlessUrl },
				{ "SecurePrintDashboardApi", serverlessUrl },
				{ "CloudConnector", $"wss://{uri.Host}:{webSocketPort}/CloudConnector" },
				{ "LoginApi", $"https://{uri.Host}/login" },
			};
		}
	}
}
