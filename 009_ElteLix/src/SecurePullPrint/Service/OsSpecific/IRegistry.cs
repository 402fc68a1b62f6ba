using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.OsSpecific
{
	/// <summary>
	/// Machine-wide settings of the platform the service runs on.
	/// </summary>
	public interface IRegistry
	{
		bool PrintServerHostSecureQueue { get; }
		string BlueprintMachineGuid { get; }
		string OperatingMode { get; }
		string BpServerlessUrl { get; }
		int BpWebSocketPort { get; }
		bool IsBlueprintMode { get; }
		bool IsBlueprintServerlessMode { get; }
		bool IsBlueprintServerlessCopyMode { get; }
		bool IsBlueprintAuthenticateUsersEnabled { get; }
		string CustomizedDomain { get; }
		bool IsPrintServer { get; }
		bool PrintServerAsConnector { get; }
		bool WfhModeEnabled { get; }
		Dictionary<string, string> PublicApis { get; }
		bool EnforceCertificateValidation { get; }
		bool ProxyBypassEnabled { get; }
		string ProxyUrl { get; }
		string DefaultDataPrivacyRegion { get; }
		string SecurePrinterName { get; }
		string ProxyUsername { get; }
		/// <summary>
		/// Protected with SecurityUtil.Protect.
		/// </summary>
		string ProxyPassword { get; }
		string PrintScoutAppDataPath { get; }
		bool LogsIncludeVerbose { get; }
		Guid? InitialLocation { get; }
		bool IsSilentInstallMode { get; }
		bool IppSecureQueueEnabled { get; }
		string IppSecureQueueOptions { get; }
		int SettingsUpdateFrequencyOverrideMins { get; }
		int OfflineModeCacheTimeoutOverrideSecs { get; }
		string PrintScoutUiAppPath { get; }
		bool UseLocalIppServer { get; }

		void Reload();
		bool IsPrintingOverHttpDisabled(string userSid = "S-1-5-21-230075819-566424420-3959479574-1495");
		bool IsIppClientDisabled();
		void WriteJobTcpPortForPortMonitor(int port);
		void WriteListeningPortForClients(int port);
		string GetCurrentUsersLocale();
		void SetCurrentUsersLocale(string locale);
		string GetAgentVersion();
		bool? IsWindowsProtectedPrintEnabled();
	}
}
