/*
 * Runs the secure pull print service's lifetime. `Start` and `Stop` take `_lockObj`, and a
 * non-null `_cancellationTokenSource` marks the service as running. Work that arrives before
 * initialization ends is parked in two queues. Deferred install actions are async and are run once
 * by `StartDeferredInstallActions`. Post-init actions are run once by `RunPostInitActions`; after
 * that the queue field is null and session events run at once. `SyncFromCloud` runs a chain of
 * critical sync steps inline, then queues the non-critical steps until `_serviceReady` is set.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.SecurePullPrint.Service.Communication;
using ElteLix.SecurePullPrint.Service.LocalNetworkInfoProvider;
using ElteLix.SecurePullPrint.Service.OpenId;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using ElteLix.SecurePullPrint.Service.Utils;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.AssetManagement;
using ElteLix.PrintScout.Common;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Localization;
using ElteLix.SecurePullPrint.Localization.PrintScout;

namespace ElteLix.SecurePullPrint.Service
{
	public partial class SecurePrintService : ISecurePrintService
	{
		/// <summary>
		/// Floor for the pool's minimum worker threads. `ConfigureThreadPool` can raise the minimum
		/// to this value but never lowers it.
		/// </summary>
		private const int MinWorkerThreads = 25;

		public ISettingsManager SettingsManager { get; private set; }
		/// <summary>
		/// Read from `SecurePullPrintIdentity.Current` on every access, not stored in this
		/// instance.
		/// </summary>
		public ISecurePullPrintIdentity Identity => SecurePullPrintIdentity.Current;

		public INotificationServer NotificationServer { get; private set; }

		public IUserTokenManager UserTokenManager { get; private set; }

		public IOfflinePrintSupport OfflinePrintSupport { get; private set; }

		/// <summary>
		/// Null until the job metadata host exists, and null again once `Stop` clears the host.
		/// </summary>
		public Uri LocalServiceBaseUri => _jobMetaDataServiceHost?.ServiceBaseUri;

		/// <summary>
		/// Non-null exactly while the service is started. `Start` and `Stop` read and write it
		/// under `_lockObj` as the running flag, and its token is what initialization and sync
		/// steps check for cancellation.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// `StartDeferredInstallActions` swaps this to null. After that, registrations are dropped
		/// without notice through the null-conditional call.
		/// </summary>
		private Queue<Func<CancellationToken, Task>> _deferredInstallAction = new Queue<Func<CancellationToken, Task>>();

		private ShortLivedHttpClientFactory _shortLivedHttpClientFactory;
		private JobMetaDataServiceHost _jobMetaDataServiceHost;
		private TcpServer _tcpServer;
		private Ipp.LocalIppServer _localIppServer;
		private ICloudApiGateway _cloudApiGateway;
		private IOfflineModeDetector _offlineModeDetector;
		private ReleaseActivityManager _releaseActivityManager;
		private ThemeManager _themeManager;
		private IPolicyPrint _policyPrint;
		private IDataPrivacyManager _dataPrivacyManager;
		private IQueueManager _queueManager;
		private ILocationManager _locationManager;
		private ILocalNetworkInfoProvider _localNetworkInfoProvider;
		private IDisposable _telemetryEventDispatcher;
		private IDesktopUserManager _desktopUserManager;
		private ICloudConnector _cloudConnector;
		/// <summary>
		/// Guarded by `_lockObj`. It becomes null once `RunPostInitActions` has taken it, and null
		/// is the sign that post-init work has been drained.
		/// </summary>
		private Queue<Action> _postInitActions = new Queue<Action>();

		/// <summary>
		/// `SyncFromCloud`'s background work waits up to two minutes on this before running the
		/// non-critical sync steps.
		/// </summary>
		private readonly ManualResetEventSlim _serviceReady = new ManualResetEventSlim();
		// ReSharper disable once InconsistentNaming
		private readonly object _lockObj = new object();
		private Timer _settingsRefreshTimer;

		/// <summary>
		/// A second call while running only logs. Initialization runs on a thread-pool thread
		/// rather than the caller's, and it gets the new token so a later `Stop` can cancel it.
		/// </summary>
		public void Start()
		{
			lock (_lockObj)
			{
				if (_cancellationTokenSource != null)
				{
					Logger.Log("[SecurePrintService.Start] Already started.");
					return;
				}

				Logger.Log("[SecurePrintService.Start] Starting the SecurePrintService, product version is " + BrandingHelper.ProductVersionString + "...");
				ServiceLocator.RegisterRunningService(this);

				_cancellationTokenSource = new CancellationTokenSource();
				ThreadPool.QueueUserWorkItem(InitializationRoutine, _cancellationTokenSource.Token);
			}
		}

		public void Stop()
		{
			lock (_lockObj)
			{
				if (_cancellationTokenSource == null)
				{
					Logger.Log("[SecurePrintService.Stop] Already Stopped.");
					return;
				}

				Logger.Log("[SecurePrintService.Stop] Stopping the SecurePrintService...");

				// The token is cancelled before components are torn down. Steps that check it stop
				// at their next check rather than running against stopped components.
				_cancellationTokenSource.Cancel();
				_cancellationTokenSource = null;

				if (_jobMetaDataServiceHost != null)
				{
					_jobMetaDataServiceHost.Stop();
					_jobMetaDataServiceHost = null;
				}

				if (_settingsRefreshTimer != null)
				{
					// The timer is halted with infinite due time and period rather than disposed.
					_settingsRefreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
					_settingsRefreshTimer = null;
				}

				if (_cloudConnector != null)
				{
					_cloudConnector.Stop();
					_cloudConnector = null;
				}

				if (_tcpServer != null)
				{
					_tcpServer.StopListening();
					_tcpServer = null;
				}

				if (_localIppServer != null)
				{
					_localIppServer.Stop();
					_localIppServer = null;
				}

				// `Interlocked.Exchange` takes the field and leaves null in one step, so the
				// provider is disposed at most once.
				Interlocked.Exchange(ref _localNetworkInfoProvider, null)?.Dispose();

				Interlocked.Exchange(ref _telemetryEventDispatcher, null)?.Dispose();

				// Clears the registration made in `Start`.
				ServiceLocator.RegisterRunningService(null);
			}
		}

		/// <summary>
		/// No lock is taken here. Once `StartDeferredInstallActions` has taken the queue, the call
		/// does nothing.
		/// </summary>
		public void RegisterDeferredInstallAction(Func<CancellationToken, Task> asyncAction)
		{
			_deferredInstallAction?.Enqueue(asyncAction);
		}

		public void RegisterPostInitAction(Action action)
		{
			lock (_lockObj)
			{
				// Null means the post-init queue has already run, so the action is logged and
				// dropped, never executed.
				if (_postInitActions == null)
				{
					Logger.LogError("[SecurePrintService.RegisterPostInitAction] Skip since PostInitActions had been done.");
					return;
				}

				_postInitActions.Enqueue(action);
			}
		}

		/// <summary>
		/// Nothing happens on a print server or in either blueprint mode. The locale is captured
		/// only while the registry holds none. For example, a first logon with "de" creates
		/// shortcuts and stores "de", and later logons skip this block. A first logon with "en"
		/// stores the locale without creating shortcuts.
		/// </summary>
		public void OnSessionLogon(int sessionId)
		{
			try
			{
				var registrySupport = ServiceLocator.Registry;

				if (registrySupport.IsPrintServer)
				{
					return;
				}

				if (registrySupport.IsBlueprintMode || registrySupport.IsBlueprintServerlessMode)
				{
					return;
				}

				if (string.IsNullOrEmpty(registrySupport.GetCurrentUsersLocale()))
				{
					var currentUserLocale = ServiceLocator.Users.QueryUserSessionForLocale(sessionId);
					if (currentUserLocale != null)
					{
						if (currentUserLocale != "en")
						{
							CreateShortcuts(currentUserLocale);
						}

						registrySupport.SetCurrentUsersLocale(currentUserLocale);
					}
				}

				// Checking `_postInitActions` and enqueueing share the lock with
				// `RunPostInitActions`' swap. The action is therefore either queued before the
				// drain or run here directly after it, never lost.
				Action action = () =>
				{
					_desktopUserManager.OnSessionLogon(sessionId);
					ServiceLocator.Users.StartPrintScoutUi(sessionId, "--startTray");
				};

				lock (_lockObj)
				{
					if (_postInitActions != null)
					{
						_postInitActions.Enqueue(action);
						return;
					}
				}

				// Runs outside the lock on the caller's thread.
				action();
			}
			catch (Exception ex)
			{
				// Any failure in this handler, including one from the immediate action, is logged
				// and not rethrown.
				Logger.LogError("[SecurePrintService.OnSessionChange] Exception: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Uses the same queue-or-run pattern as `OnSessionLogon`, but with no mode or locale
		/// checks.
		/// </summary>
		public void OnSessionLogoff(int sessionId)
		{
			lock (_lockObj)
			{
				if (_postInitActions != null)
				{
					_postInitActions.Enqueue(() => _desktopUserManager.OnSessionLogoff(sessionId));
					return;
				}
			}

			_desktopUserManager.OnSessionLogoff(sessionId);
		}

		private void CreateShortcuts(string locale)
		{
			// Placeholder values substituted into the localized message templates.
			var toBeReplaced = new Dictionary<string, string>() { { "Company", "Evritro" }, { "Feature", "Secure Release" }, { "DesktopAppName", "Evritro Print" } };

			var shortcutCommentString = LocalizationManager.Default.FormatMessage(SetupGuide_ShortCut.Key, locale, toBeReplaced);

			// In serverless blueprint mode the desktop app shortcut name is a fixed string and is
			// not localized.
			var desktopAppShortcutName = ServiceLocator.Registry.IsBlueprintServerlessMode ? "Evritro Print" : 
					LocalizationManager.Default.FormatMessage(DesktopApp_Shortcut.Key, locale, toBeReplaced);

			ServiceLocator.Users.CreateShortcuts(shortcutCommentString, desktopAppShortcutName);
		}

		/// <summary>
		/// The minimum becomes the larger of the current value and the floor. A current minimum of
		/// 8 becomes 25, while 32 stays 32. The completion-port minimum is passed back unchanged.
		/// </summary>
		private static void ConfigureThreadPool()
		{
			ThreadPool.GetMinThreads(out var workerThreads, out int completionPortThreads);
			ThreadPool.SetMinThreads(Math.Max(workerThreads, MinWorkerThreads), completionPortThreads);
		}

		/// <summary>
		/// The queue is taken atomically and the field left null, so a second call finds nothing.
		/// Actions run in FIFO order, one at a time, each awaited before the next. Cancellation is
		/// checked only between actions. A failing action is logged and the rest still run.
		/// </summary>
		private async Task StartDeferredInstallActions(CancellationToken cancellationToken)
		{
			var deferredInstallAction =
				Interlocked.Exchange(location1: ref _deferredInstallAction, value: null);
			Logger.Log($"[SecurePrintService.RunDeferredInstallActions] {deferredInstallAction?.Count} actions...");
			for (;
				deferredInstallAction?.Count > 0 && !cancellationToken.IsCancellationRequested;)
			{
				try
				{
					await deferredInstallAction.Dequeue()(cancellationToken);
				}
				catch (Exception ex)
				{
					Logger.LogError("[SecurePrintService.RunDeferredInstallActions] Registered action invocation exception: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// The queue is swapped out under the lock but run outside it. Session events on other
		/// threads are not blocked while actions execute, and they take the direct path once the
		/// field is null. Each action's exception is logged and the remaining actions continue.
		/// </summary>
		private void RunPostInitActions()
		{
			Queue<Action> postInitActions;
			
			lock (_lockObj)
			{
				postInitActions = _postInitActions;
				_postInitActions = null;
			}

			while (postInitActions?.Count > 0)
			{
				try
				{
					postInitActions.Dequeue()();
				}
				catch (Exception ex)
				{
					Logger.LogError("[SecurePrintService.RunPostInitActions] Registered post-initialization action invocation exception: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Reacts only to a change in `CloudIppQueueCreationEnabled`. With no old settings,
		/// `oldVal` is null, which differs from both true and false, so a first load always
		/// triggers.
		/// </summary>
		private void SettingsManager_SettingsChanged(object sender, SettingsChangedEventArgs e)
		{
			bool? oldVal = e.OldSettings?.SecureReleaseSettings.CloudIppQueueCreationEnabled;
			bool newVal = e.NewSettings.SecureReleaseSettings.CloudIppQueueCreationEnabled;

			if (oldVal != newVal)
			{
				// While the service is stopped, the default token is used, and it is never
				// cancelled.
				var cancellationToken = _cancellationTokenSource?.Token ?? default;
				PrepareSecurePullPrintQueue(cancellationToken);
			}
		}

		/// <summary>
		/// Blocks until the task finishes or the token is cancelled. Cancellation is swallowed
		/// without logging. Other failures from `Wait` arrive as an `AggregateException`, which is
		/// flattened before logging.
		/// </summary>
		private void WaitForDeferredInstallActionsTask(Task task, CancellationToken token)
		{
			try
			{
				task.Wait(token);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				ex = (ex as AggregateException)?.Flatten() ?? ex;
				Logger.LogError(ex, "[SecurePrintService.WaitForDeferredInstallActionsTask] Exception");
			}
		}

		/// <summary>
		/// Acts only when secure pull print or direct print is enabled. The protected print check
		/// returns a nullable bool, and only true causes the skip. Arm64 Windows is also skipped.
		/// The port setup call is handed to `NoThrow.Run` with a failure message.
		/// </summary>
		private void PrepareSecureDeliveryPort(CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			var registrySupport = ServiceLocator.Registry;

			if (this.SettingsManager.FeatureFlagsProvider.SecurePullPrintEnabled || this.SettingsManager.FeatureFlagsProvider.DirectPrintEnabled)
			{
				if (registrySupport.IsWindowsProtectedPrintEnabled() == true)
				{
					Logger.Log("[SecurePrintService.PrepareSecureDeliveryPort] Skip - WPP detected.");
					return;
				}

				if (Utilities.IsWindowsOnArm64)
				{
					Logger.Log("[SecurePrintService.PrepareSecureDeliveryPort] Skip - Arm64 Windows detected.");
					return;
				}

				Logger.Log("[SecurePrintService.PrepareSecureDeliveryPort] SecurePullPrint or SecureDirect may choose to use SecureDeliveryPort");

				NoThrow.Run(ServiceLocator.Printers.EnsureSecureDeliveryPort, "PrepareSecureDeliveryPort failed.");
			}
		}

		private void PrepareEvritroPdfDriver(CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			// Applies only to x64 Windows below 11 24H2, and does nothing if the driver is already
			// installed.
			if (Utilities.IsWindowsOnX64 && !Utilities.IsWin11_24H2OrHigher)
			{
				if (ServiceLocator.Printers.PdfDriverInstalled())
				{
					return;
				}

				Logger.Log("[Printers.PrepareEvritroPdfDriver] Installing IppPdf driver for Windows 64bit ...");
				NoThrow.Run(ServiceLocator.Printers.InstallPdfDriver, "PrepareEvritroPdfDriver failed");
			}
		}

		/// <summary>
		/// Also called from `SettingsManager_SettingsChanged`. On a print server it continues only
		/// when that server is set to host the secure queue.
		/// </summary>
		private void PrepareSecurePullPrintQueue(CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			var registrySupport = ServiceLocator.Registry;

			if (!SettingsManager.FeatureFlagsProvider.SecurePullPrintEnabled)
			{
				Logger.Log("[SecurePrintService.PrepareSecurePullPrintQueue] SecurePullPrint not enabled. Skip for now.");

				return;
			}

			if (registrySupport.IsPrintServer && !registrySupport.PrintServerHostSecureQueue)
			{
				Logger.Log("[SecurePrintService.PrepareSecurePullPrintQueue] PrintServer mode detected. Skip secure print queue creation.");

				return;
			}

			Logger.Log("[SecurePrintService.PrepareSecurePullPrintQueue] ...");

			NoThrow.Run(() =>
			{
				// The queue is installed only when missing. Sharing happens whenever the extractor
				// settings are enabled, even for a queue that already existed.
				if (!ServiceLocator.Printers.IsPrintQueueInstalled)
				{
					InstallSecurePullPrintQueue();
				}

				var extractorSettings = new PjlContentExtractorSettings();
				if (extractorSettings.Enabled)
				{
					ServiceLocator.Printers.ShareQueue();
				}
			}, null);
		}

		/// <summary>
		/// Up to five attempts. The token is re-read on each pass because `Stop` may null the
		/// source, and a null source counts as not cancelled. A failure sleeps 2 seconds and
		/// deletes the queue by name before retrying. For example, two failures followed by a
		/// success make three create calls and two deletes, with about 4 seconds of sleep. After
		/// five failures the method returns with only logged errors.
		/// </summary>
		private void InstallSecurePullPrintQueue()
		{
			const int MaxRetries = 5;

			for (var retry = MaxRetries; retry > 0; retry--)
			{
				var cancellationToken = _cancellationTokenSource?.Token;
				if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested)
				{
					break;
				}

				try
				{
					ServiceLocator.Printers.CreateQueue();
				}
				catch (Exception ex)
				{
					Logger.LogError(ex, "[SecurePrintService.InstallSecurePullPrintQueue]");

					Thread.Sleep(2000);
					NoThrow.Run(() =>
					{
						ServiceLocator.Printers.DeleteQueue(Settings.SecurePrinterName, false);
					}, null);
					continue;
				}
				break;
			}
		}

		private static IOAuth2Client CreateOAuth2Client(string identitySts, IShortLivedHttpClientFactory httpClientFactory)
		{
			// The customer id comes from the current identity at call time.
			return new OAuth2Client(identitySts, SecurePullPrintIdentity.Current.CustomerId, httpClientFactory);
		}
		
		/// <summary>
		/// `state` must be a boxed `CancellationToken`, or the cast below throws. The offline check
		/// comes first, so an offline round returns before the cast.
		/// </summary>
		private void SyncFromCloud(object state)
		{
			Logger.Log("[SecurePrintService.SyncFromCloud] Start sync from cloud");

			if (_offlineModeDetector.DetectOfflineMode(false))
			{
				Logger.Log("[SecurePrintService.SyncFromCloud] Offline mode detected. Skip current sync.");
				return;
			}

			CancellationToken cancellationToken = (CancellationToken)state;

			// `&&` short-circuits, so each step runs only if the earlier ones returned true.
			// `RunActionNoThrow` returns false only on cancellation, so in this chain a failed
			// step does not stop later ones. Missing settings after `Invalidate` do end the chain,
			// and data privacy regions sync only after the theme check.
			if (RunActionNoThrow(() => SettingsManager.Invalidate(backgroundInvalidate: true), cancellationToken) &&
				SettingsManager.HasSettings && RunActionNoThrow(SynchronizeLocalizationResourceSet, cancellationToken) && 
				RunActionNoThrow(SynchronizePrintTemplates, cancellationToken) && RunActionNoThrow(_themeManager.CheckForThemeUpdate, cancellationToken))
			{
				RunActionNoThrow(SynchronizeDataPrivacyRegions, cancellationToken);
			}

			Logger.Log($"[SecurePrintService.SyncFromCloud] Start non-critical items");

			// some caller might be trying to fetch the resource before
			// the service can fully initialize and would fail - in this
			// typically the non-blocking sync should be started after initialization.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				// If the service is not ready within two minutes, this round's non-critical steps
				// are skipped. Telemetry is reported only if none of the four steps saw
				// cancellation.
				if (!_serviceReady.Wait(TimeSpan.FromMinutes(2)))
				{
					Logger.Log("[SecurePrintService.SyncFromCloud] Service not fully initialized, skip non-critical tasks");
					return;
				}

				if (RunActionNoThrow(SynchronizeReleaseTargets, cancellationToken) && 
					RunActionNoThrow(SynchronizePolicyPrintUserGroups, cancellationToken) && 
					RunActionNoThrow(SynchronizeScoutLocations, cancellationToken) &&
					RunActionNoThrow(SynchronizeLocationAwarePrintQueueDeployment, cancellationToken))
				{
					RunActionNoThrow(ReportPrintSystemTelemetry, cancellationToken);
				}
			});
		}

		/// <summary>
		/// Returns false only when cancellation was already requested, in which case the action is
		/// not run. A thrown exception is logged and the result is still true.
		/// </summary>
		private static bool RunActionNoThrow(Action action, CancellationToken cancellationToken)
		{
			try
			{
				if (cancellationToken.IsCancellationRequested)
				{
					return false;
				}

				action();
			}
			catch (Exception ex)
			{
				Logger.LogError("[SecurePrintService.RunActionNoThrow] Exception: " + ex.Message);
			}

			return true;
		}

		private void SynchronizeLocalizationResourceSet()
		{
			Logger.Log("[SecurePrintService.SynchronizeLocalizationResourceSet] Re-sync localization resources...");

			// The last-modified value lets the server answer null for "no change". If
			// `LocalizationManager.Default` is null, null is passed and the result is not saved.
			LocalizationResourceSet localizationResourceSet = _cloudApiGateway.GetLocalizationResourceSet(LocalizationManager.Default?.LastModified);

			if (localizationResourceSet == null)
			{
				Logger.Log("[SecurePrintService.SynchronizeLocalizationResourceSet] Server said no changes.");
			}
			else
			{
				LocalizationManager.Default?.SaveResource(localizationResourceSet);
			}
		}

		private void SynchronizePrintTemplates()
		{
			Logger.Log("[SecurePrintService.SynchronizePrintTemplates] Re-sync print templates...");
			var existingVersion = ServiceLocator.Renderer.SharedTemplateVersion;

			// A null result means not modified. Otherwise the result is a file path that is
			// applied and then deleted. If `UpdateTemplateOverrides` throws, the file is not
			// deleted.
			var newTemplateFile = _cloudApiGateway.DownloadPrintTemplates(existingVersion);
			if (newTemplateFile == null)
			{
				Logger.Log("[SecurePrintService.SynchronizePrintTemplates] Server said NotModified to existing version '{0}'", existingVersion);
				return;
			}

			ServiceLocator.Renderer.UpdateTemplateOverrides(newTemplateFile);
			File.Delete(newTemplateFile);
		}

		private void SynchronizeReleaseTargets()
		{
			Logger.Log("[SecurePrintService.SynchronizeReleaseTargets] Re-sync release activity...");

			if (_releaseActivityManager == null)
			{
				return;
			}

			if (!SettingsManager.FeatureFlagsProvider.SecurePullPrintEnabled)
			{
				Logger.Log("[SecurePrintService.SynchronizeReleaseTargets] Skipping as SecurePullPrint feature not enabled.");
				return;
			}
			
			// A null setting counts as not allowed, because only exactly true passes.
			if (SettingsManager.LastKnownGood.SecureReleaseSettings?.SecurePrintFailoverAllowed != true)
			{
				Logger.Log("[SecurePrintService.SynchronizeReleaseTargets] Skipping as SecurePrint failover not allowed");
				return;
			}

			_releaseActivityManager.DownloadUsersRecentReleaseTargets();
		}

		/// <summary>
		/// Uploads only off a print server, with policy print or direct print enabled, and with
		/// authentication type None.
		/// </summary>
		private void SynchronizePolicyPrintUserGroups()
		{
			Logger.Log("[SecurePrintService.SynchronizePolicyPrintUserGroups] Re-sync policy print user groups...");

			if (ServiceLocator.Registry.IsPrintServer)
			{
				return;
			}

			if (!SettingsManager.FeatureFlagsProvider.PolicyPrintEnabled && 
				!SettingsManager.FeatureFlagsProvider.DirectPrintEnabled)
			{
				// no need to sync
				return;
			}

			if (SettingsManager.LastKnownGood.SecureReleaseSettings.AuthenticationType != AuthenticationType.None)
			{
				// no need to sync
				return;
			}

			_policyPrint.UploadUserGroups();
		}

		/// <summary>
		/// Refreshes locations only off a print server and only with direct print enabled.
		/// </summary>
		private void SynchronizeScoutLocations()
		{
			Logger.Log("[SecurePrintService.SynchronizeScoutLocations] Re-sync scout location...");

			if (ServiceLocator.Registry.IsPrintServer)
			{
				return;
			}

			if (!SettingsManager.FeatureFlagsProvider.DirectPrintEnabled)
			{
				Logger.Log("[SecurePrintService.SynchronizeScoutLocations] Skip since DirectPrint not enabled.");
				return;
			}

			_locationManager.Refresh();
		}

		/// <summary>
		/// Skipped on a print server and when direct print is disabled.
		/// </summary>
		private void SynchronizeLocationAwarePrintQueueDeployment()
		{
			Logger.Log("[SecurePrintService.SynchronizeLocationAwarePrintQueueDeployment] Re-sync location aware queue deployment...");

			if (ServiceLocator.Registry.IsPrintServer)
			{
				return;
			}

			if (!SettingsManager.FeatureFlagsProvider.DirectPrintEnabled)
			{
				Logger.Log("[SecurePrintService.SynchronizeLocationAwarePrintQueueDeployment] Skip since DirectPrint not enabled.");
				return;
			}
			
			// Queues are rebuilt in order: the desktop users first (a failure stops the rebuild), then
			// the driver cache, then queue sync.
			_desktopUserManager.Refresh(dontThrow: false);

			_queueManager.DriverManager.RefreshDriverInfoCache();

			_queueManager.SyncAndResetQueues();
		}

		private void SynchronizeDataPrivacyRegions()
		{
			Logger.Log("[SecurePrintService.SynchronizeDataPrivacyRegions] Re-sync data privacy regions...");
			
			_dataPrivacyManager.Refresh();
		}

		/// <summary>
		/// Metrics are sent as 0/1 values. Unlike the others, x86 is derived from the OS not being
		/// 64-bit rather than from its own check.
		/// </summary>
		private void ReportPrintSystemTelemetry()
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				return;
			}

			var x64 = Utilities.IsWindowsOnX64 ? 1 : 0;
			var x86 = Utilities.IsWindows64Bit ? 0 : 1;
			var arm64 = Utilities.IsWindowsOnArm64 ? 1 : 0;
			var windowsProtectedPrint = ServiceLocator.Registry.IsWindowsProtectedPrintEnabled() == true ? 1 : 0;
			
			Logger.Log($"[SecurePrintService.ReportPrintSystemTelemetry] x64:{x64} x86:{x86} arm64:{arm64} WPP:{windowsProtectedPrint}");

			var printSystemEvent = new TelemetryEvent(TelemetryEvent.PrintScoutPrintSystemEventName)
				.AddMetricData("Cpu.Arch.x64", x64)
				.AddMetricData("Cpu.Arch.x86", x86)
				.AddMetricData("Cpu.Arch.Arm64", arm64)
				.AddMetricData("PrintSystem.WPP", windowsProtectedPrint);

			Telemetry.Default.ReportEvent(printSystemEvent);
		}

		private Stream DownloadData(string jobDataUrl)
		{
			// A new downloader is created on each call, sharing the service's short-lived HTTP
			// client factory.
			return new DataDownloader(_shortLivedHttpClientFactory).DownloadData(jobDataUrl);
		}

		private void UploadJobData(Guid jobId, Stream stream, IUser user)
		{
			// Blocks the calling thread on the async token lookup before posting the job data.
			var token = UserTokenManager.GetExistingUserAccessTokenAsync(user, false).GetAwaiter().GetResult();

			_cloudApiGateway.PostJobData(jobId, stream, token);
		}

		private Stream DownloadJobData(Guid jobId)
		{
			return _cloudApiGateway.GetReadJobStream(jobId);
		}

		private void ReportOfflineIssue()
		{
			// Does nothing before the detector has been created.
			_offlineModeDetector?.ReportIssue();
		}
	}
}
