/*
 * Static entry points the command-line tool calls to report agent status, refresh settings, flush
 * saved jobs and post one print job. It also holds the logging-level and spooler-daemon reactions
 * to settings changes. Most methods read SettingsManager.Instance, so PostJob, UpdateLoggingLevel
 * and ConfigurateSpoolerService depend on settings being loaded first, from cache or a fetch.
 * PostJob runs a chain of early returns before choosing between the secure print service and
 * direct posting. ConfigurateSpoolerService copies or deletes the shortcut apps, then loads or
 * unloads a launchd daemon through MacHelper.ExecuteCmd only when the daemon's current state
 * differs from the wanted one.
 */
using System;
using System.Diagnostics;
using System.IO;
using AppKit;
using Foundation;
using ElteLix.Library;
using ElteLix.PrintAgent.Registration;
using System.Runtime.CompilerServices;
using ElteLix.PrintAgent.AgentStatus;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent.JobSender
{
	/// <summary>
    /// Sender.
    /// </summary>
    static class JobSender
	{
		#region Public Methods

		/// <summary>
		/// Sends the uninstalled status.
		/// </summary>
		public static void SendUninstalledStatus()
		{
		    // Reports the "Uninstalled" status with a null second argument; unlike
		    // SendHealthReport, no offline jobs are posted afterwards.
		    AgentStatus.AgentStatus.ReportAgent("Uninstalled", null);
		}

		/// <summary>
		/// Sends a generic HealthReport, if enough time has passed
		/// </summary>
		public static void SendHealthReport()
		{
			// Reports agent health first; the offline job flush below runs once this call returns.
			AgentStatus.AgentStatus.ReportAgent(null, null, true, true);

			//so folks don't have to wait for another cycle
			var depleted = JobPosting.PostOfflineJobs();
			// The value returned by PostOfflineJobs is only logged, not acted on.
			Log.ReportDebug("[JobSender.SendHealthReport] offline jobs depleted: {0}", depleted);
        }

        /// <summary>
        /// Fetchs and save settings.xml
        /// </summary>
        public static void FetchSettings()
        {
            // SettingsManager is refreshed before WriteSettings, which reads its printer, catalog
            // and information protection sections into settings.xml.
            SettingsManager.Instance.RefreshSettings();
            SnmpConfigurationsManager.Instance.RefreshSettings();

	        WriteSettings();
	        // Any exception from the refreshes or the file write above propagates to the caller,
	        // so neither this sync nor the success log is reached.
	        AgentRegistration.SyncPublicApisNoThrow();
	        Log.ReportInfo("[JobSender.FetchSettings] Settings successfully fetched and saved.");
        }
        
        /// <summary>
        /// Create an Agent.Model.Job from the XML, and post it to the server.
        /// </summary>
        /// <param name="jobXmlFile">The path to the jobs xml file.</param>
        /// <param name="printerXmlFile">The path to the printers xml file.</param>
        public static void PostJob(string jobXmlFile, string printerXmlFile)
        {
            Log.ReportInfo("[JobSender.PostJob] Job arrived for posting...");
            // Settings are read before the enabled check. JobTracking is used without a null
            // check, while a missing ApplicationTracking section yields null document name
            // mappings.
            var settings = SettingsManager.Instance.Settings;
            var includeDetail = settings.JobTracking.IncludeDiagnosticDetail;
            var docNameMappings = settings.ApplicationTracking == null ? null : settings.ApplicationTracking.DocumentNameMappings;
            var infoProtection = settings.InformationProtection;

            // The gates run in this order: agent state, destination type, the already-tracked name
            // suffix, then secure print versus direct reporting. Only the agent state check runs
            // before the XML files are read.
            if (settings.DesiredAgentState != DesiredAgentState.Enabled)
            {
                Log.ReportInfo("[JobSender.PostJob] Agent is not enabled, job will not post to server.");
                return;
            }

            Log.ReportInfo("[JobSender.PostJob] Reading jobXml and printerXml...");
            // A missing file throws here; Main catches the exception, logs it and exits with code
            // 2.
            var jobXml = File.ReadAllText(jobXmlFile);
            var printerXml = File.ReadAllText(printerXmlFile);

            Log.ReportInfo("[JobSender.PostJob] Transforming job...");
            // The parsed job supplies the printer destination, document name and secure-print
            // flags that every gate below tests.
            var job = JobParser.CreateJob(jobXml, printerXml, docNameMappings, infoProtection, includeDetail, true);
            job.OpenIdLoginEmail = JobPosting.GetOpenIdLoginEmailNoThrow(job.User);

            if (job.Printer.Destination.Type == DestinationType.Ignore)
            {
                Log.ReportInfo("[JobSender.PostJob] Job '{0}' is marked as 'Ignore', will not post to server.", job.Identifier);
                return;
            }

            // Example: a document named "Report.pdf (p)" is skipped because the comparison ignores
            // case. A null name becomes an empty string and never matches.
            if ((job.DocumentName ?? "").EndsWith(" (P)", StringComparison.OrdinalIgnoreCase))
            {
                Log.ReportInfo("[JobSender.PostJob] Job '{0}' is tagged as already tracked, will not post to server.", job.Identifier);
                return;
            }
            
            // Secure print is checked before DisableDirectReporting, so a secure print job still
            // goes to the secure print service when direct reporting is disabled.
            if (job.IsSecurePrint)
            {
                Log.ReportInfo("[JobSender.PostJob] Job '{0}' is marked as Secure Pull Print, will post to SecurePrintService.", job.Identifier);
                // Jobs from the system user skip the user association post, and only the job
                // itself is sent.
                if (!job.FromSystemUser)
                {
                    JobPosting.PostUserAssociationToSecurePrintService(job);
                }
                JobPosting.PostJobToSecurePrintService(job);
                return;
            }
            //client direct is turned off, can't send no matter what
            else if (settings.JobTracking.DisableDirectReporting)
            {
                Log.ReportInfo("[JobSender.PostJob] Direct Reporting disabled, job will not post to server.");
                return;
            }
            else
            {
                Log.ReportInfo("[JobSender.PostJob] Sending job...");
                // This is the one path that posts to the main server; the returned status is
                // logged but not checked.
                var status = JobPosting.PostJob(job);
                Log.ReportInfo("[JobSender.PostJob] Job '{0}' sent. Status:{1}", job.Identifier, status);
            }
        }
        

		/// <summary>
		/// This is used to send the offline saved jobs.  The jobs were saved when the primary send method wasn't available (i.e. on network, not logged in, etc)
		/// </summary>
		public static void SendSavedJobs()
		{
			Log.ReportDebug("[JobSender.SendSavedJobs]");

			JobPosting.PostSavedJobs();
		}

		/// <summary>
		/// Initializes settings from local cache.
		/// </summary>
		public static bool LoadSettingsCache()
		{
		    // Main ignores the returned flag.
		    return SettingsManager.Instance.InitFromLocalCache();
		}

        /// <summary>
        /// Checks the registration.
        /// </summary>
		public static void CheckRegistration()
		{
			// Both checks throw InvalidOperationException, which Main catches. An agent without a
			// server URL or registration therefore runs none of the requested actions and exits
			// with code 2.
			if (string.IsNullOrEmpty(LocalConfig.Current.ServerUrl))
				throw new InvalidOperationException("ServerUrl not found");

			var reg = AgentRegistration.GetDefaultAgentRegistration();
			if (!reg.IsRegistered)
				throw new InvalidOperationException("Not registered");

			Log.ReportInfo("[JobSender.CheckRegistration] ServerUrl: {0}", LocalConfig.Current.ServerUrl);
			Log.ReportInfo("[JobSender.CheckRegistration] Registered to: {0}", reg.CustomerKey.DisplayName);
		}

		/// <summary>
		/// Updates the logging level.
		/// </summary>
		/// <param name="postNotification">Whether to post a notification to the system.</param>
		public static void UpdateLoggingLevel(bool postNotification = false)
		{
		    // Log.LoggingLevel is left unchanged when RemoteDiagnosticsControl is null or
		    // ServiceLoggingLevel has no value.
		    var remoteDiag = SettingsManager.Instance.Settings.RemoteDiagnosticsControl;

			if (remoteDiag != null)
			{
				var serviceLogging = remoteDiag.ServiceLoggingLevel;

				if (serviceLogging.HasValue)
				{
					// Only Debug and Trace are mapped; any other LoggingLevel value falls through
					// to LogLevel.Error.
					var newLogLevel = LogLevel.Error;
					switch (serviceLogging.Value)
					{
						case LoggingLevel.Debug:
							newLogLevel = LogLevel.Debug;
							break;
						case LoggingLevel.Trace:
							newLogLevel = LogLevel.Trace;
							break;
					}

					Log.LoggingLevel = newLogLevel;
					if (postNotification)
					{
						// The SettingsChanged handler in MainClass passes true, which broadcasts
						// the new level to other processes.
						NotifyLoggingLevelChanged(newLogLevel);
					}
				}
			}
		}

        public static void ConfigurateSpoolerService()
        {
	        // Returns early until settings are loaded, so the install decision below is never made
	        // from unloaded settings.
	        if (!SettingsManager.Instance.SettingsLoaded)
		        return;
	        
            var spFlag = SettingsManager.Instance.Settings.SecurePullPrint?.Enabled;
            var dpFlag = SettingsManager.Instance.Settings.DirectPrint?.Enabled;
            // A null section or a null Enabled counts as false, and the daemon is wanted if either
            // feature is on. For example, spFlag null and dpFlag true gives true.
            var installFlag = (spFlag == true || dpFlag == true);
            ConfigurateSpoolerService(installFlag);
        }

	    private static bool IsSpoolerServiceDaemonized()
	    {
	        // Any non-success result, including the 5 second timeout, is treated as not
	        // daemonized. dontThrow keeps launchctl failures from throwing.
	        var result = MacHelper.ExecuteCmd(@"/bin/launchctl", "list com.evritro.SpoolerService", 5000, true, true);
	        if (!result.Succeeded)
	        {
	            Log.ReportInfo($"[JobSender.IsSpoolerServiceInstalled] 'launchctl' result: {result}");
                return false;
	        }
            return true;
	    }

	    private static void ConfigurateSpoolerService(bool toInstall)
	    {
	        var plistPath = "/Library/LaunchDaemons/com.evritro.SpoolerService.plist";
	        // A missing plist skips everything, including the shortcut copy or removal.
	        if (!File.Exists(plistPath)) { 
                Log.ReportWarning("[JobSender.ConfigurateSpoolerService] daemon config file not detected. Skip."); 
                return;
	        } 
	        var setupGuideShortcutApp = "/Applications/SetupGuideShortcut.app";
	        var jobManagementShortcutApp = "/Applications/JobManagementShortcut.app";
	        if (toInstall)
	        {
	            // A copy runs only when the shortcut app is absent. These calls use ExecuteCmd's
	            // defaults (no timeout, throw on failure), so a failed copy throws and the daemon
	            // step below is not reached.
	            if (!Directory.Exists(setupGuideShortcutApp))
	            {
	                MacHelper.ExecuteCmd(@"/bin/cp", $"-R \"/Library/Application Support/Evritro/PrintScout/SetupGuideShortcut.app\" {setupGuideShortcutApp}");
	            }
	            
	            if (!Directory.Exists(jobManagementShortcutApp))
	            {
	                MacHelper.ExecuteCmd(@"/bin/cp", $"-R \"/Library/Application Support/Evritro/PrintScout/JobManagementShortcut.app\" {jobManagementShortcutApp}");
	            }
	        }
	        else
	        {
	            Log.ReportWarning("[JobSender.ConfigurateSpoolerService] Remove shortcus from /Applications folder.");
                // Removal runs on every uninstall decision, because it comes before the daemon
                // state check and so runs even if the daemon is already unloaded.
                MacHelper.ExecuteCmd(@"/bin/rm", $"-rf {setupGuideShortcutApp}");
                MacHelper.ExecuteCmd(@"/bin/rm", $"-rf {jobManagementShortcutApp}");
	        }
	        
	        //Mac Version 10.10 has a difference behavior of the daemon, it does daemonize on the load event even if the RunAtLoad flag is set to false.
	        //So need to check the daemon state before doing anything to avoid the unwanted "load".
	        var daemonized = IsSpoolerServiceDaemonized();
	        // Example: toInstall true while launchctl list succeeds means the daemon is already
	        // loaded, so nothing more runs. Only a mismatch reaches load or unload.
	        if (toInstall == daemonized)
	        {
	            Log.ReportWarning($"[JobSender.ConfigurateSpoolerService] No action needed. ToInstall={toInstall}, Daemonized={daemonized}");
	            return;
	        }

	        if (!toInstall)
            {
                // Before unloading, the spooler binary runs with -removequeues, a 15 second
                // timeout and no throw. A failure is logged, but the unload still proceeds.
                var removeQueueResult = MacHelper.ExecuteCmd(Path.Combine(KeyValueStorage.BaseInstallPath, "PrintScout", "SpoolerServiceMac.app/Contents/MacOS/SpoolerServiceMac"), "-removequeues", 15000, true, true);
                if (removeQueueResult.Succeeded)
                {
                    Log.ReportInfo("[JobSender.ConfigurateSpoolerService] Queue removal succeeded.");
                }
                else
                {
                    Log.ReportError($"[JobSender.ConfigurateSpoolerService] Failed removing queue. {removeQueueResult}");
                }
            }

            var param = toInstall ? "load" : "unload";
            // -w is passed with both load and unload. Success needs a zero exit code and empty
            // stderr, so any stderr output is logged as a failure.
            var result = MacHelper.ExecuteCmd(@"/bin/launchctl", $"{param} -w {plistPath}", 5000, true, true);
            if (result.Succeeded && string.IsNullOrEmpty(result.StdErr))
            {
                Log.ReportInfo($"[JobSender.ConfigurateSpoolerService] Successfully '{param}' SpoolerService daemon.");
            }
            else
            {
                Log.ReportError($"[JobSender.ConfigurateSpoolerService] 'launchctl' StdErr : {result.StdErr}");
                Log.ReportError($"[JobSender.ConfigurateSpoolerService] Failed to {param} daemon. {result}");
            }
	    }
        
        private static void NotifyLoggingLevelChanged(LogLevel level)
		{
			try
			{
				LogLevel enumValue = level;
				// Posts the level's integer enum value under the PALoggingLevel key with
				// PostToAllSessions, so listeners in other sessions receive it. Any exception is
				// logged and swallowed.
				NSDistributedNotificationCenter.DefaultCenter.PostNotificationName("PAChangeLoggingLevel", "", NSDictionary.FromObjectAndKey(NSNumber.FromInt32((int)enumValue), (NSString)"PALoggingLevel"), NSNotificationFlags.PostToAllSessions);
			}
			catch (Exception ex)
			{
				Log.ReportError("[JobSender.NotifyLoggingLevelChanged] Failed to notify logging level change: {0}", ex.Message);
			}
		}

        #endregion Public Methods

        #region Internal Methods
        private static void WriteSettings()
	    {
            // Sections are appended in this fixed order between the opening and closing Settings
            // tags.
            var settingsTypes = new[] { SettingsManager.SettingType.PrinterSettings, SettingsManager.SettingType.CatalogSettings, SettingsManager.SettingType.InformationProtection };
            var localFile = Path.Combine(LocalConfig.Current.ApplicationDataPath, "settings.xml");

            // WriteAllText replaces any earlier settings.xml. The file is then built by several
            // appends, so a failure partway leaves it without its closing tag.
            File.WriteAllText(localFile, "<?xml version=\"1.0\"?>\n<Settings>\n");
            foreach (var type in settingsTypes)
            {
                File.AppendAllText(localFile, SettingsManager.Instance.GetSettings(type));
            }
            File.AppendAllText(localFile, "\n</Settings>");

	        Log.ReportInfo("[JobSender.WriteSettings] Settings written to {0}.", localFile);
        }
        #endregion Internal Methods
    }
}
