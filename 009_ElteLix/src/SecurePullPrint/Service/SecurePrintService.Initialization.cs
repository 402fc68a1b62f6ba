/*
 * Builds the whole service: reads the machine identity, then creates the cloud gateway, settings,
 * offline detection, user tokens, the job store and job manager, and the managers around them,
 * each from ones made earlier. It then starts the local web API, optionally a local IPP server,
 * the TCP job intake and the cloud connector, starts a periodic settings sync, and prepares the
 * secure delivery port, PDF driver and pull-print queue. _serviceReady is set only after all of
 * this succeeds; an exception inside the try is logged and leaves it unset. The cancellation token
 * arrives as the routine's state object, is checked once before the listeners start and is passed
 * on to later steps.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Communication;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using ElteLix.SecurePullPrint.Service.Communication;
using ElteLix.SecurePullPrint.Service.BillingAccount;
using ElteLix.SecurePullPrint.Service.DeviceDiscovery;
using ElteLix.SecurePullPrint.Service.Driver;
using ElteLix.SecurePullPrint.Service.LocalNetworkInfoProvider;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using ElteLix.SecurePullPrint.Service.WebHostSlim;

namespace ElteLix.SecurePullPrint.Service
{
	public partial class SecurePrintService
	{
		/// <summary>
		/// The job intake for the port monitor listens on the first free port from here up.
		/// </summary>
		private const int JobTcpStartPort = 9200;

		/// <summary>
		/// Settings are synced from the cloud this often unless the registry overrides it.
		/// </summary>
		private const int DefaultSettingsUpdateFrequencyMins = 60;

		/// <summary>
		/// Creates every component in the order their constructors need them, starts the local web
		/// API, the TCP intake and the cloud connector, then prepares the queues. A failure is logged
		/// and leaves the service not ready.
		/// </summary>
		private void InitializationRoutine(object state)
		{
			// The state object must be a boxed CancellationToken; this cast runs before the try,
			// so its catch does not cover it.
			var cancellationToken = (CancellationToken)state;

			try
			{
				ConfigureThreadPool();

				var registry = ServiceLocator.Registry;
				var identity = SecurePullPrintIdentity.Current;
				// A missing customer id stops initialization with InvalidOperationException, and a
				// value that is not a GUID makes Guid.Parse throw; both end in the catch below.
				var customerId = Guid.Parse(identity.CustomerId ?? throw new InvalidOperationException("The machine is not registered (no secure key)."));
				// When the settings do not enforce certificate checks, every cloud channel and
				// HTTP client built below is told to bypass them.
				var bypassCertificateValidation = !Settings.EnforceCertificateValidation;
				var webProxyProvider = new WebProxyProvider(Settings.WebProxy, Settings.ProxyBypassEnabled);
				Logger.Log($"[SecurePrintService.InitializationRoutine] Customer {customerId}, machine {identity.MachineId}, cloud '{Settings.PrintScoutServerUrl}'");

				// Jobs are coded with the site key of the machine's customer.
				var jobKey = Encoding.UTF8.GetBytes(identity.SiteKey ?? "");
				var jobCoder = new JobCoder(customerId, jobKey, null, null);

				var cloudUri = new Uri(Settings.PrintScoutServerUrl);
				var cloudService = new ChannelManager<ISecurePrintCloudService>(cloudUri, identity, webProxyProvider, bypassCertificateValidation).GetChannel();
				// A second channel to the same cloud URI with a ten-minute timeout; the gateway
				// receives both the default and this long-running one.
				var cloudServiceLongRunning = new ChannelManager<ISecurePrintCloudService>(cloudUri, identity, webProxyProvider, bypassCertificateValidation, TimeSpan.FromMinutes(10)).GetChannel();
				_cloudApiGateway = new CloudApiGateway(cloudService, cloudServiceLongRunning, identity, registry, jobCoder, ReportOfflineIssue);

				var featureFlagsProvider = new FeatureFlagsProvider(LocalConfig.Current.SettingsCachePath, registry);
				SettingsManager = new SettingsManager(_cloudApiGateway, featureFlagsProvider, CoreConfiguration.SettingsCacheFolder);
				// Subscribed before the first Settings read below, so a change raised during that
				// read reaches the handler.
				SettingsManager.SettingsChanged += SettingsManager_SettingsChanged;
				// The first read fetches the customer settings when none are cached yet; the job store needs them.
				_ = SettingsManager.Settings;

				_localNetworkInfoProvider = new NetworkInterfaceInfoProvider();
				// When the registry lists a CloudHealthApi entry, its URI goes to the offline
				// detector; otherwise the main cloud URI does.
				var cloudHealthUri = registry.PublicApis.TryGetValue("CloudHealthApi", out var cloudHealthApi) ? new Uri(cloudHealthApi) : cloudUri;
				_offlineModeDetector = new OfflineModeDetector(cloudHealthUri, SettingsManager, identity, webProxyProvider, _localNetworkInfoProvider);

				NotificationServer = new NotificationServer();
				_shortLivedHttpClientFactory = new ShortLivedHttpClientFactory(webProxyProvider, bypassCertificateValidation);

				var dataFolder = CoreConfiguration.SpoolerServiceAppDataFolder;
				var userIdentityManager = new UserIdentityManager(Path.Combine(dataFolder, "Users"), SettingsManager, _cloudApiGateway, ServiceLocator.UserScopeStorage, identity);
				var oAuth2Client = CreateOAuth2Client(Settings.IdentitySts, _shortLivedHttpClientFactory);
				UserTokenManager = new UserTokenManager(userIdentityManager, SettingsManager, oAuth2Client, _cloudApiGateway, _offlineModeDetector);

				var localJobStore = new LocalJobStore(Path.Combine(dataFolder, "JobStore"), SettingsManager, customerId, jobKey);
				// The job manager receives this service's upload and download methods as
				// delegates, and a release monitor enabled at creation.
				var jobManager = new JobManager.JobManager(localJobStore, jobCoder, UploadJobData, DownloadJobData, DownloadData, new JobReleaseMonitor(SettingsManager) { Enabled = true });
				OfflinePrintSupport = new OfflinePrintSupport(SettingsManager, _offlineModeDetector, jobManager, identity, UserFactory.Default);

				_themeManager = new ThemeManager(SettingsManager, _cloudApiGateway);
				_dataPrivacyManager = new DataPrivacyManager(_cloudApiGateway, UserTokenManager, () => registry.DefaultDataPrivacyRegion, Path.Combine(dataFolder, "DataPrivacy"));
				_desktopUserManager = new DesktopUserManager(ServiceLocator.Users, UserFactory.Default, userIdentityManager);
				_locationManager = new LocationManager(Path.Combine(dataFolder, "Locations"), LocationEvaluator.Instance, _cloudApiGateway, _localNetworkInfoProvider, registry.InitialLocation);
				var driverManager = new DriverManager(Path.Combine(dataFolder, "Drivers"), _cloudApiGateway, SettingsManager, ServiceLocator.Printers);
				_queueManager = new QueueManager(driverManager, _cloudApiGateway, ServiceLocator.Printers, _locationManager, _desktopUserManager, UserTokenManager, featureFlagsProvider, registry.IsWindowsProtectedPrintEnabled);

				_releaseActivityManager = new ReleaseActivityManager(_cloudApiGateway);
				_policyPrint = new PolicyPrint(_cloudApiGateway);
				_telemetryEventDispatcher = new TelemetryEventDispatcher(_cloudApiGateway, Telemetry.Default, () => customerId, () => BrandingHelper.ProductVersionString);

				var deviceManager = new DeviceManager(cancellationToken, _cloudApiGateway, new SnmpV3ConfigurationsProvider(registry.IsBlueprintServerlessMode));
				var userAssociationManager = new UserAssociationManager(_cloudApiGateway, userIdentityManager, SettingsManager, UserTokenManager, registry, ServiceLocator.Users, UserFactory.Default);
				// The Mac has no directory to look a user's email up in.
				var delegatePrintManager = new DelegatePrintManager(SettingsManager, _cloudApiGateway, UserTokenManager, userIdentityManager, userNameDomain => null, registry.IsPrintServer);
				var billingAccountManager = new BillingAccountManager(SettingsManager, _cloudApiGateway, UserTokenManager);
				// No reference is kept to the dispatcher; it is only given the job manager and the
				// other managers it works with.
				new JobStoreEventDispatcher(jobManager, _cloudApiGateway, NotificationServer, JobReporter.Instance, SettingsManager, _offlineModeDetector,
					_releaseActivityManager, userAssociationManager, UserTokenManager, _policyPrint, delegatePrintManager, billingAccountManager);

				var jobMetaDataService = new JobMetaDataService(jobManager, _cloudApiGateway, NotificationServer, deviceManager, SettingsManager, UserFactory.Default,
					userAssociationManager, userIdentityManager, UserTokenManager, jobCoder, oAuth2Client, _releaseActivityManager,
					_offlineModeDetector, identity, new RemoteUserValidator(), _policyPrint, _dataPrivacyManager,
					delegatePrintManager, _queueManager, _locationManager, new OperationManager(), billingAccountManager, Telemetry.Default,
					new SsoHelperClient(identity, webProxyProvider, bypassCertificateValidation));

				// A cancellation seen here returns before any listener starts and before
				// _serviceReady is set.
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}

				// The local web API keeps its configured port while free, else takes the next free one,
				// and publishes it for its clients.
				var localEndpoint = new UriBuilder(ServiceConfigurationHelper.GetServiceEndpoint());
				// With the configured port busy and the next one free, say 8080 and 8081, the API
				// runs on 8081 and 8081 is what clients read from the registry.
				localEndpoint.Port = ServiceLocator.Services.FindAvailablePort(localEndpoint.Port);
				registry.WriteListeningPortForClients(localEndpoint.Port);
				_jobMetaDataServiceHost = new JobMetaDataServiceHost(jobMetaDataService, localEndpoint.Uri);
				_jobMetaDataServiceHost.Start();

				if (registry.UseLocalIppServer)
				{
					// The search starts at port 6631, and the base URL handed to the IPP server
					// uses the loopback address 127.0.0.1.
					var ippBaseUrl = $"ipp://127.0.0.1:{ServiceLocator.Services.FindAvailablePort(6631)}/ipp/print/";
					// The secure printer name comes from the registry when set, else from the
					// settings.
					_localIppServer = new Ipp.LocalIppServer(new IppJobCollector(jobManager), new DirectPrinterDataCache(_queueManager, Path.Combine(dataFolder, "DirectPrinters")),
						registry.SecurePrinterName ?? Settings.SecurePrinterName, registry.IppSecureQueueOptions, ippBaseUrl);
					_localIppServer.Start();
				}

				// Searches from JobTcpStartPort up: with 9200 busy and 9201 free, the intake
				// listens on 9201.
				_tcpServer = new TcpServer(ServiceLocator.Services.FindAvailablePort(JobTcpStartPort), new TcpParser(jobManager));
				_tcpServer.StartListening();

				// The same ClientSiteService instance fills two constructor parameters of the
				// connector.
				var clientSiteService = new ClientSiteService(jobManager, NotificationServer, deviceManager, SettingsManager);
				_cloudConnector = new CloudConnector(Settings.CloudConnectorServerUrl, bypassCertificateValidation, registry.IsPrintServer, webProxyProvider,
					SettingsManager, jobManager, clientSiteService, clientSiteService, identity);
				_cloudConnector.Start();

				// An override of zero or less uses the default: override 0 gives a 60-minute
				// period, override 15 gives 15 minutes.
				var frequencyMins = registry.SettingsUpdateFrequencyOverrideMins > 0 ? registry.SettingsUpdateFrequencyOverrideMins : DefaultSettingsUpdateFrequencyMins;
				// Due time zero runs the first sync at once on a thread-pool thread, alongside the
				// preparation steps below; the token is passed to SyncFromCloud as its state.
				_settingsRefreshTimer = new Timer(SyncFromCloud, cancellationToken, TimeSpan.Zero, TimeSpan.FromMinutes(frequencyMins));

				// These steps run after the TCP intake and web API are already listening, so jobs
				// and requests can arrive while the queues are still being prepared.
				PrepareSecureDeliveryPort(cancellationToken);
				PrepareEvritroPdfDriver(cancellationToken);
				PrepareSecurePullPrintQueue(cancellationToken);
				WaitForDeferredInstallActionsTask(StartDeferredInstallActions(cancellationToken), cancellationToken);
				RunPostInitActions();

				// Reached only when every step above returned without throwing.
				_serviceReady.Set();
				Logger.Log($"[SecurePrintService.InitializationRoutine] Service ready, local endpoint {LocalServiceBaseUri}");
			}
			catch (Exception ex)
			{
				// Failures are only logged: components already started, such as the web API host
				// or TCP server, are left running.
				Logger.LogError(ex, "[SecurePrintService.InitializationRoutine] Initialization failed: " + ex.Message);
			}
		}
	}
}
