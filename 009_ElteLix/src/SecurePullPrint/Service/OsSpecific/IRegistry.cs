/*
 * Read-only machine-wide settings: cloud and public API endpoints, blueprint and print-server
 * modes, proxy and certificate options, paths, logging and override values. A few writes go back
 * to the store for the ports clients use and the current user's locale. The start-up code treats a
 * SettingsUpdateFrequencyOverrideMins of zero or less as no override.
 */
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
		string BpServerlessUrl { get; }
		bool IsBlueprintMode { get; }
		bool IsBlueprintServerlessMode { get; }
		bool IsBlueprintServerlessCopyMode { get; }
		string CustomizedDomain { get; }
		bool IsPrintServer { get; }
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
		void WriteJobTcpPortForPortMonitor(int port);
		/// <summary>
		/// Given the port the local web API actually took at start-up, which can differ from its
		/// configured one.
		/// </summary>
		void WriteListeningPortForClients(int port);
		string GetCurrentUsersLocale();
		void SetCurrentUsersLocale(string locale);
		string GetAgentVersion();
		bool? IsWindowsProtectedPrintEnabled();
	}
}
