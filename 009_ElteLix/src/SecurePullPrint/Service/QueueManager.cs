/*
 * Keeps this machine's direct-print queues in line with the cloud deployment for the current
 * location and logged-on users, and lets callers create and upload a single temp queue. A sync
 * starts on user logon, location change, identity added, or through SyncAndResetQueues. It
 * compares deployed queues with installed ones by QueueId, then deletes, disables, creates or
 * updates each one. Queue changes take _syncLock, which is reentrant, so nested calls such as
 * CreateTempQueue into CreateQueue do not deadlock. _queuesInstalling marks creations in progress
 * so they show in ListInstalledQueues and cannot start twice. Queues with a positive
 * ApplyConfigIntervalMinutes have their configuration reapplied by ApplyQueueConfigurations and by
 * the scheduled reset manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Utils;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// The constructor subscribes to events on the location, user and identity managers, so those
    /// objects hold this instance until Dispose unsubscribes.
    /// </summary>
    public class QueueManager : IQueueManager, IDisposable
    {
        /// <summary>
        /// Location id sent to the cloud when the location manager returns no location; see
        /// SyncDeployedQueues.
        /// </summary>
        private static readonly Guid NoLocationGuid = Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");
        /// <summary>
        /// Fixed identity for the temp queue; TempQueueName serves as both its queue name and its
        /// OS name, so ListInstalledQueues and UploadTempQueue find it by that name.
        /// </summary>
        private static readonly Guid TempQueueGuid = Guid.Parse("0D8106FC-FF56-4FCA-A7FA-61C606A73A2B");
        private const string TempQueueName = "Temp Queue";
        /// <summary>
        /// Lifetime of entries in _directPrinterDtoCache: 86400 seconds is 24 hours.
        /// </summary>
        private const int DirectPrinterCacheExpirySeconds = 86400;

        /// <summary>
        /// Number of SyncQueues calls currently inside that method, changed only through
        /// Interlocked; a value above 2 makes a new call return at once.
        /// </summary>
        private int _runningSyncInstances;

        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly OsSpecific.IPrinters _printersSupport;
        private readonly ILocationManager _locationManager;
        private readonly IDesktopUserManager _desktopUserManager;
        private readonly IUserTokenManager _userTokenManager;
        private readonly IFeatureFlagsProvider _featureFlagsProvider;
        /// <summary>
        /// A true result means Windows Protected Print was detected and vendor-driver queues are
        /// skipped in CreateQueue; null and false both let them be created.
        /// </summary>
        private readonly Func<bool?> _wppDetector;

        private readonly IResetOnScheduleManager _resetOnScheduleManager;
        /// <summary>
        /// Single reused descriptor for the temp queue; CreateTempQueue overwrites its DriverId,
        /// ConfigurationId and IpAddress under _syncLock before each creation, and UploadTempQueue
        /// checks its DriverId.
        /// </summary>
        private readonly DirectPrinter _tempQueue;

        /// <summary>
        /// Sync thread using the _syncLock: sync deployed queues changes, refresh configuration and temp queue upload, and 
        /// Create Direct Printer In Api Thread using the _syncLock: create queues for the UI 
        /// </summary>
        private readonly object _syncLock = new object();
        /// <summary>
        /// QueueId to descriptor for creations in progress in TryCreateQueue; TryAdd rejects a
        /// second creation of the same id, and ListDirectQueues reports these entries as
        /// Installing.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DirectPrinter> _queuesInstalling = new ConcurrentDictionary<Guid, DirectPrinter>();

        /// <summary>
        /// Queue DTOs seen from the cloud, keyed by the QueueId string; TryCreateQueue reads them
        /// to fill a missing AssetGuid.
        /// </summary>
        private readonly MemoryCache _directPrinterDtoCache = new MemoryCache();

        /// <summary>
        /// All three are raised from CreateQueue or ApplyIppQueueConfiguration while _syncLock is
        /// held: Creating from a callback inside CreateIppDirectPrintQueue, Created after that call
        /// returns, ConfigChanged after a changed IPP configuration is applied.
        /// </summary>
        public event EventHandler<DirectPrinterEventArgs> LocalIppQueueCreating;
        public event EventHandler<DirectPrinterEventArgs> LocalIppQueueCreated;
        public event EventHandler<DirectPrinterEventArgs> LocalIppQueueConfigChanged;

        public IDriverManager DriverManager { get; }

        public QueueManager(IDriverManager driverManager, 
                            ICloudApiGateway cloudApiGateway, 
                            OsSpecific.IPrinters printersSupport, 
                            ILocationManager locationManager, 
                            IDesktopUserManager desktopUserManager, 
                            IUserTokenManager userTokenManager,
                            IFeatureFlagsProvider featureFlagsProvider,
                            Func<bool?> wppDetector,
                            bool clearTempQueueNow = false,
                            IResetOnScheduleManager resetOnScheduleManager = null)
        {
            // Every dependency except resetOnScheduleManager is required; a null one throws
            // ArgumentNullException before any event subscription happens.
            DriverManager = driverManager ?? throw new ArgumentNullException(nameof(driverManager));
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            _printersSupport = printersSupport ?? throw new ArgumentNullException(nameof(printersSupport));
            _locationManager = locationManager ?? throw new ArgumentNullException(nameof(locationManager));
            _desktopUserManager = desktopUserManager ?? throw new ArgumentNullException(nameof(desktopUserManager));
            _userTokenManager = userTokenManager ?? throw new ArgumentNullException(nameof(userTokenManager));
            _featureFlagsProvider = featureFlagsProvider ?? throw new ArgumentNullException(nameof(featureFlagsProvider));
            _wppDetector = wppDetector ?? throw new ArgumentNullException(nameof(wppDetector));
 

            // These three subscriptions start syncs on logon, location change and new identity;
            // Dispose removes the same three.
            _locationManager.LocationChanged += OnLocationChanged;
            _desktopUserManager.UserLoggedOn += OnUserLoggedOn;
            _userTokenManager.UserIdentityManager.IdentityAdded += OnUserIdentityAdded;

            // The default reset manager calls ResetQueueConfiguration back for each queue it
            // resets; an injected manager replaces it.
            _resetOnScheduleManager = resetOnScheduleManager ?? new ResetOnScheduleManager(_printersSupport, ResetQueueConfiguration, 300000);
            _tempQueue = new DirectPrinter
            {
                QueueId = TempQueueGuid,
                QueueName = TempQueueName,
                OsQueueName = TempQueueName,
                DisplayName = TempQueueName,
                QueueType = DirectPrinterQueueType.SpoolWin,
            };

            // Removes any OS queue left under the temp queue's name; the boolean result of
            // DeleteManagedQueue is ignored here.
            if (clearTempQueueNow)
            {
                DeleteManagedQueue(_tempQueue);
            }

            Logger.Log("[QueueManager.ctor] Subscribed to UserLoggedOn, LocationChanged, and IdentityAdded events.");
        }

        public QueryDirectPrinterQueuesResponse QueryDirectPrintQueues(IUser user, QueryDirectPrinterQueuesRequest request)
        {
            // Blocks on the async token lookup; a null or empty token makes the method log and
            // return null without calling the cloud.
            var bearerToken = _userTokenManager.GetExistingUserAccessTokenAsync(user).GetAwaiter().GetResult();
            if (!string.IsNullOrEmpty(bearerToken))
            {
                var response = _cloudApiGateway.QueryDirectQueues(request, bearerToken);
                // Caching here lets a later TryCreateQueue for one of these queues recover its
                // AssetGuid when the caller passes Guid.Empty.
                AddToDirectPrinterCache(response.Queues);
                return response;
            }
            Logger.Log($"[QueueManager.QueryDirectPrintQueues] UserToken not acquired for '{user}'");
            return null;
        }

        public IEnumerable<DirectPrinter> ListInstalledQueues()
        {
            // The temp queue is an ordinary OS queue and is filtered out by OS name; queues still
            // being created are included through ListDirectQueues.
            return ListDirectQueues().Where(x => x.OsQueueName != TempQueueName);
        }

        public void SyncAndResetQueues()
        {
            // A failed prerequisite also stops the scheduled reset, so configurations are not
            // reapplied while the feature is off.
            if (!SyncPrerequisiteCheck(true))
            {
                Logger.Log("[QueueManager.SyncAndResetQueues] Prerequisite not met. Skip.");
                _resetOnScheduleManager.StopResetOnSchedule();
                return;
            }

            Logger.Log("[QueueManager.SyncAndResetQueues] SyncAndResetQueues starts");
            // Order matters: the sync installs or updates queues, configurations are applied to
            // the resulting set, and then the schedule starts. SyncQueues runs with dontThrow
            // false, so a sync error leaves configurations unapplied and the schedule unstarted.
            SyncQueues();
            ApplyQueueConfigurations();
            _resetOnScheduleManager.StartResetOnSchedule();
            Logger.Log("[QueueManager.SyncAndResetQueues] SyncAndResetQueues finishes");
        }

        public bool TryCreateQueue(DirectPrinter directPrinter, string userAccountName, IOperationContext context = null)
        {
            if (directPrinter == null)
            {
                throw new ArgumentNullException(nameof(directPrinter));
            }

            // Unlike CreateTempQueue, a failed prerequisite here returns false instead of
            // throwing.
            if (!SyncPrerequisiteCheck(true))
            {
                Logger.Log("[QueueManager.TryCreateQueue] Prerequisite not met. Skip.");
                return false;
            }

            var queueId = directPrinter.QueueId;
            // The entry stays until the finally block, so a second call for the same QueueId
            // during creation fails fast, and ListDirectQueues shows the queue as Installing
            // meanwhile.
            if (!_queuesInstalling.TryAdd(queueId, directPrinter))
            {
                Logger.LogError($"[QueueManager.TryCreateQueue] There is a pending queue creation - {queueId}");
                return false;
            }

            // A missing AssetGuid is taken from the DTO cache; if the queue was never cached or
            // its entry expired, the value stays Guid.Empty.
            if (directPrinter.AssetGuid == Guid.Empty)
            {
                var queueDto = GetFromDirectPrinterCache(queueId);
                var assetGuid = queueDto?.AssetGuid ?? Guid.Empty;
                directPrinter.AssetGuid = assetGuid;
                Logger.Log($"[QueueManager.TryCreateQueue] Update AssertGuid to {assetGuid}");
            }

            try
            {
                // Returns true also when CreateQueue skips because the queue already exists or a
                // vendor driver is not allowed. Exceptions from CreateQueue pass to the caller
                // after the finally step.
                CreateQueue(directPrinter, context);
                return true;
            }
            finally
            {
                _queuesInstalling.TryRemove(queueId, out var _);
            }
        }

        public void RestoreDirectPrinters()
        {
            try
            {
                // Runs before the legacy file check; an exception from either step is logged by
                // the catch below and not rethrown.
                _printersSupport.CleanUpOrphanIppPorts();

                // A DirectPrinters.dat file is no longer read; finding one is logged as an error
                // and the file is deleted, so later starts find nothing.
                var printerFilePath = Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "DirectPrinters.dat");
                if (File.Exists(printerFilePath))
                {
                    Logger.LogError($"[QueueManager.RestoreDirectPrinters] Reinstate direct printer no longer supported.");
                    File.Delete(printerFilePath);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"[QueueManager.RestoreDirectPrinters] Exception caught while restoring defaults - {ex.Message}");
            }
        }

        public string CreateTempQueue(string driverId, string configurationId, string networkAddress, string userAccountName, IOperationContext context = null)
        {
            // Called with dontThrow false, so a disabled feature or a 32-bit OS throws here; the
            // boolean result is not needed.
            SyncPrerequisiteCheck(false);

            if (!Guid.TryParse(driverId, out var driverIdAsGuid))
            {
                Logger.LogError("[QueueManager.CreateTempQueue] Driver ID not a GUID - " + driverId);
                throw new OperationManager.OperationException("Driver ID not a GUID - " + driverId);
            }
            
            // The lock is held across delete, reconfigure and create, so a sync waits instead of
            // seeing a half-set _tempQueue. DeleteManagedQueue and CreateQueue take the same
            // Monitor lock again, which is reentrant on the same thread.
            lock (_syncLock)
            {
                context?.Progress("Deleting Old Temp Queue");
                DeleteManagedQueue(_tempQueue);

                _tempQueue.DriverId = driverIdAsGuid;
                // "*" leaves ConfigurationId null; any other value must parse as a GUID, or
                // Guid.Parse throws FormatException.
                _tempQueue.ConfigurationId = configurationId == "*" ? null : (Guid?)Guid.Parse(configurationId);
                _tempQueue.IpAddress = networkAddress;

                // Goes through TryCreateQueue so the temp queue is tracked in _queuesInstalling;
                // returns the OS queue name on success and null when a creation is already
                // pending.
                return TryCreateQueue(_tempQueue, userAccountName, context) ? _tempQueue.OsQueueName : null;
            }
        }

        public void UploadTempQueue(string driverId, string configurationId, string profileName, string cloudPrintDriversToken, string userAccountName, IOperationContext context = null)
        {
            // The profile name is checked before the prerequisites and before the lock is taken.
            if (string.IsNullOrEmpty(profileName))
            {
                throw new OperationManager.OperationException("Profile name can not be empty");
            }

            SyncPrerequisiteCheck(false);

            lock (_syncLock)
            {
                // The queue must exist under TempQueueName. Its DriverId is then compared as the
                // GUID's default lowercase hyphenated string, ordinal and case-sensitive, so an
                // uppercase driverId fails the match.
                if (_printersSupport.ListLocalQueues().All(q => q != TempQueueName))
                {
                    throw new OperationManager.OperationException("Queue does not exist");
                }
                
                if (_tempQueue.DriverId.ToString() != driverId)
                {
                    throw new OperationManager.OperationException("Driver Id does no match Equipped queue driver Id");
                }

                context?.Progress("Preparing driver and queue config information");

                var driver = _printersSupport.GetQueueDriverInfo(TempQueueName);

                if (driver == null)
                {
                    throw new OperationManager.OperationException("Driver for 'Temp Queue' is not found");
                }

                // Without V4 support, only drivers whose Type is "V3" can be uploaded.
                if (!DriverManager.IsV4Enabled() && driver.Type != "V3")
                {
                    throw new OperationManager.OperationException("Driver for 'Temp Queue' is not a V3 driver type, only V3 enabled");
                }
                
                // The first configuration reported for the local driver becomes the uploaded
                // profile; it is renamed to profileName and given the id that GenerateConfigGuid
                // returns.
                var defaultConfig = driver.Configurations?.FirstOrDefault();

                if (defaultConfig == null)
                {
                    throw new OperationManager.OperationException("Failed to create profile");
                }

                defaultConfig.Name = profileName;
                defaultConfig.Id = _printersSupport.GenerateConfigGuid(driver, defaultConfig);

                // A cloud driver with the same name and version supplies its Id for the upload;
                // with no match, the local driver's Id is kept.
                var cloudDriver = DriverManager.ListCloudDriverInfo().FirstOrDefault(x => x.Name == driver.Name && x.Version == driver.Version);
                driver.Id = cloudDriver?.Id ?? driver.Id;

                // The caller's configuration id replaces the generated one unless the cloud driver
                // lists that id as not customer-specific. Example: id X with IsCustomerSpecific
                // true, X unknown to the cloud, or no cloud driver gives true or null, and X is
                // used; IsCustomerSpecific false keeps the generated id. "*" maps to Guid.Empty
                // and skips this block.
                var configGuid = ParseConfigurationId(configurationId);
                if (configGuid != Guid.Empty)
                {
                    var configIsCustomerSpecific = cloudDriver?.Configurations.FirstOrDefault(x => x.Id == configGuid)?.IsCustomerSpecific;
                    if (configIsCustomerSpecific != false)
                    {
                        defaultConfig.Id = configGuid;
                    }
                }

                // Still inside the lock, so syncs wait while the temp queue's driver and
                // configuration are exported and uploaded.
                PackageAndUploadConfigToCloud(driver, cloudPrintDriversToken, userAccountName, context);
            }
        }

        public void Dispose()
        {
            // Unsubscribes the same handlers the constructor added; the reset manager is disposed
            // even when it was injected.
            _locationManager.LocationChanged -= OnLocationChanged;
            _desktopUserManager.UserLoggedOn -= OnUserLoggedOn;
            _userTokenManager.UserIdentityManager.IdentityAdded -= OnUserIdentityAdded;
            _resetOnScheduleManager?.Dispose();
        }

        #region ManagedQueues

        private bool AddManagedQueue(DirectPrinter directPrinter)
        {
            Logger.Log($"[QueueManager.AddManagedQueue] Add {directPrinter.QueueName}.");
            // Wraps CreateQueue in NoThrow.Run; a false result is counted as an error by
            // SyncExistingQueueAndDeploymentQueues.
            return NoThrow.Run(() => CreateQueue(directPrinter), "AddManagedQueue failed.");
        }

        // case 1: there is no change on existing queue.
        // case 2. create queue for the deployed one. (ip, user or add)
        // case 3. update queue for queue driver/configuration change.
        // case 4. update is not enough for queue deployment udpate. reinstall.
        // case 4.1. deployment driver and setting changed and no matching CustomerSpecific.
        // case 4.2. queue type changed, one is IPP the other one is WinQueue.
        private void SyncExistingQueueAndDeploymentQueues(IEnumerable<DirectPrinter> existingQueues, IEnumerable<DirectPrinter> deployQueues)
        {
            // Both sides are keyed by QueueId. Only deployments marked AutoInstall count, so a
            // deployment without that flag is treated as absent.
            var existingMap = ToDictionary(existingQueues);
            var deploymentMap = ToDictionary(deployQueues.Where(x => x.AutoInstall));

            // Queues missing from the deployment are deleted unless CreatedByUser is true;
            // user-created ones are kept, and those with a positive interval lose it. Example:
            // existing {A user-created with interval 30, B, D} and deployed {B, C}: D is deleted,
            // A is disabled, C is created, B goes to HandleQueueChange.
            var toBeDeleted = existingMap.Keys.Except(deploymentMap.Keys).Where(x => existingMap[x].CreatedByUser != true);
            var toBeDisabled =  existingMap.Keys.Except(deploymentMap.Keys).Where(x => existingMap[x].CreatedByUser == true && existingMap[x].ApplyConfigIntervalMinutes > 0);
            var toBeCreated = deploymentMap.Keys.Except(existingMap.Keys);
            var toBeHandled = deploymentMap.Keys.Intersect(existingMap.Keys);

            // Each Count runs its actions while it enumerates, in this order: deletes, disables,
            // creates, then updates. A false result from any one adds to errorCount without
            // stopping the others.
            var errorCount = toBeDeleted.Count(k => !DeleteManagedQueue(existingMap[k])) +
                             toBeDisabled.Count(k => !DisableQueueConfigurationReset(existingMap[k])) +
                             toBeCreated.Count(k => !AddManagedQueue(deploymentMap[k])) +
                             toBeHandled.Count(k => !HandleQueueChange(existingMap[k], deploymentMap[k]));

            Logger.Log($"[QueueManager.SyncExistingQueueAndDeploymentQueues] Done queue sync with {errorCount} errors");
        }

        private bool HandleQueueChange(DirectPrinter from, DirectPrinter to)
        {
            if (QueueNoChange(from, to))
            {
                Logger.Log($"[QueueManager.HandleQueueChange] No change to {from.QueueName}.");
                return true;
            }

            // The deployment object carries the new values, so it takes the installed queue's
            // CreatedByUser and OS name before later steps tag or update the OS queue from it.
            to.CreatedByUser = from.CreatedByUser;
            to.OsQueueName = from.OsQueueName; // keep ods queue name

            // reinstall for queueType change.
            if (QueueTypeChanged(from, to))
            {
                // Returns here, so name, address, interval and asset changes come with the new
                // install instead of being applied one by one.
                return HandlerQueueTypeChange(from, to);
            }

            // Each step below runs only while every earlier one succeeded; the first failure skips
            // the rest and the method returns false.
            var success = true;
            if (QueueNameChanged(from, to))
            {
                success &= UpdateManagedQueueName(from, to);
            }

            if (success && WinQueueDriverOrSettingsChanges(from, to))
            {
                success &= UpdateManagedQueue(to);
            }

            if (success && IppQueueConfigChanged(from, to))
            {
                // Stamps the reset time before applying; passing true also tags the printer and
                // raises LocalIppQueueConfigChanged.
                to.ConfigurationLastResetTime = DateTime.UtcNow;
                success &= ApplyIppQueueConfiguration(to, true);
            }

            // For SpoolWin queues, a change of UseSecurePrintServicePort also goes through
            // UpdateQueueAddress, the same as an IP or host name change.
            if (success && (AddressChanged(from, to) || WinDeliveryPortChanged(from, to)))
            {
                success &= UpdateManagedQueueAddress(to);
            }

            // Interval and asset id changes only rewrite the OS queue's tag; both helpers call
            // TagPrinter.
            if (success && ApplyConfigIntervalChanged(from, to))
            {
                success &= UpdateApplyConfigInterval(to);
            }

            if (success && AssetGuidChanged(from, to))
            {
                success &= UpdateAssetId(to);
            }

            return success;
        }

        private static bool QueueNoChange(DirectPrinterQueueDto x, DirectPrinterQueueDto y)
        {
            // True only when none of the checks differ. IPPOverHTTP queues compare their IPP
            // configuration; every other type compares driver, configuration and delivery port,
            // and the port check itself applies only to SpoolWin.
            return !(AssetGuidChanged(x, y) || 
                     QueueTypeChanged(x, y) || 
                     QueueNameChanged(x, y) || 
                     AddressChanged(x, y) ||
                     ApplyConfigIntervalChanged(x, y) ||
                     (x.QueueType == DirectPrinterQueueType.IPPOverHTTP ? 
                         IppQueueConfigChanged(x, y) : 
                         WinDriverChanged(x, y) || WinConfigChanged(x, y) || WinDeliveryPortChanged(x, y)));
        }

        private static bool AssetGuidChanged(DirectPrinterQueueDto x, DirectPrinterQueueDto y) => x.AssetGuid != y.AssetGuid;

        private static bool QueueTypeChanged(DirectPrinterQueueDto x, DirectPrinterQueueDto y) => x.QueueType != y.QueueType;

        private static bool ApplyConfigIntervalChanged(DirectPrinterQueueDto x, DirectPrinterQueueDto y) => 
            x.ApplyConfigIntervalMinutes != y.ApplyConfigIntervalMinutes;

        /// <summary>
        /// Two missing ids count as no change; one missing id or two different values count as a
        /// change. Example: null against X is changed, X against X is unchanged.
        /// </summary>
        private static bool WinDriverChanged(DirectPrinterQueueDto x, DirectPrinterQueueDto y) =>
            x.DriverId.HasValue != y.DriverId.HasValue || (x.DriverId.HasValue && x.DriverId != y.DriverId);

        private static bool WinConfigChanged(DirectPrinterQueueDto x, DirectPrinterQueueDto y) => 
            x.ConfigurationId.HasValue != y.ConfigurationId.HasValue || (x.ConfigurationId.HasValue && x.ConfigurationId != y.ConfigurationId);

        /// <summary>
        /// Only SpoolWin queues use the secure print service port setting, so for any other type
        /// this is always false.
        /// </summary>
        private static bool WinDeliveryPortChanged(DirectPrinterQueueDto x, DirectPrinterQueueDto y) =>
            x.QueueType == DirectPrinterQueueType.SpoolWin && x.UseSecurePrintServicePort != y.UseSecurePrintServicePort;

        private static bool WinQueueDriverOrSettingsChanges(DirectPrinterQueueDto x, DirectPrinterQueueDto y) =>
            x.QueueType == DirectPrinterQueueType.SpoolWin && (WinDriverChanged(x, y) || WinConfigChanged(x, y));

        private static bool IppQueueConfigChanged(DirectPrinterQueueDto x, DirectPrinterQueueDto y) =>
                x.QueueType == DirectPrinterQueueType.IPPOverHTTP && x.IppQueueConfiguration != y.IppQueueConfiguration;

        /// <summary>
        /// Compares IP address and host name without regard to case; null on both sides counts as
        /// equal, so a queue with neither set never shows an address change.
        /// </summary>
        private static bool AddressChanged(DirectPrinterDto x, DirectPrinterDto y) =>
            !EqualIgnoreCase(x?.IpAddress, y?.IpAddress) || !EqualIgnoreCase(x?.HostName, y?.HostName);

        private static bool QueueNameChanged(DirectPrinterQueueDto x, DirectPrinterQueueDto y) =>
            !EqualIgnoreCase(x?.QueueName, y?.QueueName);

        private static bool EqualIgnoreCase(string x, string y) =>
            string.Equals(x, y, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps the first printer for each QueueId and logs later duplicates;
        /// Enumerable.ToDictionary would throw on the first duplicate key.
        /// </summary>
        private static Dictionary<Guid, DirectPrinter> ToDictionary(IEnumerable<DirectPrinter> printers)
        {
            var map = new Dictionary<Guid, DirectPrinter>();
            foreach (var x in printers)
            {
                if (map.ContainsKey(x.QueueId))
                {
                    Logger.LogError($"[QueueManager.ToDictionary] Found duplicate queueId {x.QueueId}. {x.QueueName ?? x.Name}");
                    continue;
                }
                map.Add(x.QueueId, x);
            }

            return map;
        }

        #endregion

        #region GenericQueueOperations

        /// <summary>
        /// Check prerequisite for queue updates: the DirectPrint feature must be enabled and the operating system must be 64-bit.
        /// </summary>
        private bool SyncPrerequisiteCheck(bool dontThrow = false)
        {
            // A false flag gives InvalidOperationException, and a true flag on a 32-bit OS gives
            // NotSupportedException; otherwise there is no error. With dontThrow set, the same
            // cases return false instead of throwing.
            Exception ex = _featureFlagsProvider.DirectPrintEnabled switch
            {
                false => new InvalidOperationException("DirectPrint feature not enabled"),
                true when !Environment.Is64BitOperatingSystem => new NotSupportedException("Only supported on 64-bit operating system."),
                _ => null
            };

            if (ex == null)
            {
                return true;
            }

            if (!dontThrow)
            {
                throw ex;
            }

            return false;
        }

        private bool DeleteManagedQueue(DirectPrinter directPrinter)
        {
            Logger.Log($"[QueueManager.DeleteManagedQueue] Delete {directPrinter.OsQueueName}.");
            // Deletes by OS queue name rather than QueueId, which is how the constructor and
            // CreateTempQueue remove the temp queue by its fixed name.
            return RunWithLockNoThrow(nameof(DeleteManagedQueue), () => { _printersSupport.DeleteDirectPrintQueue(directPrinter.OsQueueName); });
        }

        private bool DisableQueueConfigurationReset(DirectPrinter directPrinter)
        {
            Logger.Log($"[QueueManager.DisableQueueConfigurationReset] For 'orphan' user created queue - {directPrinter.QueueName}.");
            // Clears the interval before tagging; ApplyQueueConfigurations resets only queues
            // whose listed interval is above zero.
            directPrinter.ApplyConfigIntervalMinutes = null;
            return RunWithLockNoThrow(nameof(DisableQueueConfigurationReset), () => { _printersSupport.TagPrinter(directPrinter);});
        }

        private bool UpdateManagedQueue(DirectPrinter directPrinter)
        {
            Logger.Log($"[QueueManager.UpdateManagedQueue] Update {directPrinter.QueueName}.");
            return RunWithLockNoThrow(nameof(UpdateManagedQueue), () =>
            {
                // No progress context is passed; the driver and config file are resolved from the
                // queue's current DriverId and ConfigurationId, then applied through UpdateQueue.
                var (driver, configFile) = PrepareDriverAndQueueConfig(directPrinter, null);
                _printersSupport.UpdateQueue(directPrinter, driver, configFile);
            });
        }

        private bool UpdateManagedQueueAddress(DirectPrinter directPrinter)
        {
            Logger.Log($"[QueueManager.UpdateManagedQueueAddress] Update {directPrinter.QueueName}.");
            return RunWithLockNoThrow(nameof(UpdateManagedQueueAddress), () => { _printersSupport.UpdateQueueAddress(directPrinter); });
        }

        private bool UpdateManagedQueueName(DirectPrinter from, DirectPrinter to)
        {
            Logger.Log($"[QueueManager.UpdateManagedQueueName] {from.QueueName} -> {to.QueueName}.");
            return RunWithLockNoThrow(nameof(UpdateManagedQueueName), () =>
            {
                // The name returned by UpdateQueueName, not the requested one, becomes both
                // OsQueueName and DisplayName before the tag is rewritten.
                to.DisplayName = to.OsQueueName = _printersSupport.UpdateQueueName(from, to.QueueName);
                _printersSupport.TagPrinter(to);
            });
        }

        private bool HandlerQueueTypeChange(DirectPrinter from, DirectPrinter to)
        {
            Logger.Log($"[QueueManager.HandlerQueueTypeChange] {from.QueueType} -> {to.QueueType}.");
            return RunWithLockNoThrow(nameof(HandlerQueueTypeChange), () =>
            {
                // Both steps run under one hold of the lock; AddManagedQueue takes the same lock
                // again inside CreateQueue.
                _printersSupport.DeleteDirectPrintQueue(from.OsQueueName);
                AddManagedQueue(to);
            });
        }

        private bool ApplyIppQueueConfiguration(DirectPrinter printer, bool changed = false)
        {
            Logger.Log($"[QueueManager.ApplyIppQueueConfiguration] {printer.QueueName} {printer.IppQueueConfiguration}.");
            return RunWithLockNoThrow(nameof(ApplyIppQueueConfiguration), () =>
            {
                _printersSupport.ApplyIppQueueConfiguration(printer);
                // Without the changed flag, as in a scheduled reset, the configuration is only
                // reapplied: no tag update and no event.
                if (changed)
                {
                    _printersSupport.TagPrinter(printer);
                    LocalIppQueueConfigChanged?.Invoke(this, new DirectPrinterEventArgs(printer));
                }
            });
        }

        private bool UpdateApplyConfigInterval(DirectPrinter printer)
        {
            Logger.Log($"[QueueManager.UpdateApplyConfigInterval] {printer.QueueName} save value:{printer.ApplyConfigIntervalMinutes}.");
            return RunWithLockNoThrow(nameof(UpdateApplyConfigInterval), () => { _printersSupport.TagPrinter(printer); });
        }

        private bool UpdateAssetId(DirectPrinter printer)
        {
            return RunWithLockNoThrow(nameof(UpdateAssetId), () => { _printersSupport.TagPrinter(printer); });
        }

        /// <summary>
        /// Each queue-change helper above goes through here, so it is serialized with syncs, temp
        /// queue work and CreateQueue on _syncLock. It returns the result of NoThrow.Run, which
        /// callers read as success or failure.
        /// </summary>
        private bool RunWithLockNoThrow(string actionName, Action action)
        {
            lock (_syncLock)
            {
                return NoThrow.Run(action, actionName);
            }
        }

        private void PackageAndUploadConfigToCloud(DriverInfo driver, string cloudPrintDriversToken, string userAccountName, IOperationContext context)
        {
            // A new GUID under the temp directory gives each upload its own path. The same path is
            // used first for the driver package and then, after SaveAndClean deletes it, for the
            // queue config.
            var tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            context?.Progress("Packaging driver");
            _printersSupport.SaveDriver(driver.Name, tempFolder);
            context?.Progress("Upload driver package");
            DriverManager.UploadDriver(tempFolder, driver, cloudPrintDriversToken, context);
            // Keeps a local copy of the uploaded driver package under the file name DriverManager
            // gives for that driver id.
            SaveAndClean(tempFolder, DriverManager.GetDriverFileName(driver.Id));

            context?.Progress("Packaging queue config");
            _printersSupport.SaveQueueConfig(TempQueueName, tempFolder, userAccountName);
            context?.Progress("Upload queue config");
            DriverManager.UploadDriverConfig(tempFolder, driver, cloudPrintDriversToken, context);
            // The first configuration is the one UploadTempQueue renamed and re-identified, so the
            // config file is saved under its final id.
            var configuration = driver.Configurations.First() ?? throw new InvalidOperationException("configuration Id cannot be null");
            SaveAndClean(tempFolder, DriverManager.GetDriverConfigFileName(driver.Id, configuration.Id));

            context?.Progress("Queue uploaded successfully.", true);
        }

        /// <summary>
        /// src must exist as a file. It is copied to dst only when dst is absent, so an existing
        /// local copy is kept, and src is deleted in both cases.
        /// </summary>
        private static void SaveAndClean(string src, string dst)
        {
            if (src == null)
            {
                throw new ArgumentNullException(nameof(src));
            }

            if (dst == null)
            {
                throw new ArgumentNullException(nameof(dst));
            }

            if (!File.Exists(src))
            {
                throw new InvalidOperationException(src + " does not exist");
            }

            if (!File.Exists(dst))
            {
                File.Copy(src, dst);
            }

            File.Delete(src);
        }

        /// <summary>
        /// Add ips-xx or spool-xx queue based on deployment queue type. We need to pull driver package from cloud and need a local staging fodler to 
        /// make it production ready as the install method expects folder path. This operation will block as driver installation needs to be serialized.
        /// </summary>
        private void CreateQueue(DirectPrinter directPrinter, IOperationContext context = null)
        {
            // Serializes creation with syncs and other queue operations; the events raised below
            // run while this lock is held.
            lock (_syncLock)
            {
                Logger.Log($"[QueueManager.CreateQueue] Start creating queue '{directPrinter.QueueName}'...");

                // A queue already installed under the same QueueId counts as created, and the
                // progress message reports success.
                if (_printersSupport.ListDirectPrintQueues().Any(x => x.QueueId == directPrinter.QueueId))
                {
                    Logger.Log($"[QueueManager.CreateQueue] Skip. PrintQueue already installed with QueueId {directPrinter.QueueId}");
                    context?.Progress("Queue '" + directPrinter.OsQueueName + "' created.");
                    return;
                }

                // a driver queue with a vendor print driver is skipped where such drivers are not supported
                if ((directPrinter.DriverId ?? Guid.Empty) != Guid.Empty && 
                    directPrinter.QueueType == DirectPrinterQueueType.SpoolWin)
                {
                    // Only SpoolWin queues with a non-empty DriverId reach here. Arm64 Windows
                    // always skips them; elsewhere the skip happens only when the detector returns
                    // true.
                    var skipReason = !Utilities.IsWindowsOnArm64 ? 
                        (_wppDetector.Invoke() == true ? "Windows Protected Print detected" : null) : 
                        "Arm64 Windows detected";
                    if (skipReason != null)
                    {
                        Logger.Log($"[QueueManager.CreateQueue] Skip {directPrinter.QueueId} with vendor print driver. {skipReason}.");
                        context?.Progress("Skip queue with vendor print driver - " + skipReason + ".");
                        return;
                    }
                }

                // Creation is recorded as the last configuration reset for both install paths.
                directPrinter.ConfigurationLastResetTime = DateTime.UtcNow;

                // if IppPrint
                if (directPrinter.QueueType is DirectPrinterQueueType.IPPOverHTTP or DirectPrinterQueueType.IPPOverHTTPS)
                {
                    // IPP over HTTP and over HTTPS both take this path and need no driver
                    // download; the callback raises LocalIppQueueCreating with the printer object
                    // that the creation step passes back.
                    context?.Progress("Creating Ipp Queue...");
                    _printersSupport.CreateIppDirectPrintQueue(directPrinter, PpdBuilder.Instance, printer => LocalIppQueueCreating?.Invoke(this, new DirectPrinterEventArgs(printer)));

                    LocalIppQueueCreated?.Invoke(this, new DirectPrinterEventArgs(directPrinter));
                    return;
                }

                // Only non-IPP queues reach here; their driver is downloaded and installed before
                // the queue itself.
                var (driver, driverConfigFile) = PrepareDriverAndQueueConfig(directPrinter, context);

                // else spoolWin
                context?.Progress("Installing Queue...");
                var osQueueName = _printersSupport.InstallQueue(directPrinter, driver, driverConfigFile);
                context?.Progress("Queue '" + osQueueName + "' created.", true);
                Logger.Log($"[QueueManager.CreateQueue] Done creating queue '{directPrinter.QueueName}', OS queue name: '{osQueueName}'");
            }
        }

        private (DriverInfo, string) PrepareDriverAndQueueConfig(DirectPrinterQueueDto directPrinter, IOperationContext context)
        {
            // for winql, get driver from cloud and if driver is present potentially download driver config
            var driver = DriverManager.GetCloudDriverInfo(directPrinter.DriverId);
            // A null driver or a missing matching configuration leaves configuration null, which
            // triggers the refreshed lookup below.
            var configuration = driver?.Configurations?.FirstOrDefault(x => x.Id == directPrinter.ConfigurationId);

            // if unable to retrieve driver/config from existing driver cache, fetch fresh list of drivers from portal
            if (configuration == null)
            {
                Logger.Log("[QueueManager.PrepareDriverAndQueueConfig] Refreshing Driver Cache");
                // Second lookup with a forced refresh; if the configuration is still missing but
                // the driver is found, the flow continues with a null configuration.
                driver = DriverManager.GetCloudDriverInfo(directPrinter.DriverId, refresh: true);
                configuration = driver?.Configurations?.FirstOrDefault(x => x.Id == directPrinter.ConfigurationId);
            }

            if (driver == null)
            {
                // With no cloud driver, an installed local driver is used with no config file, and
                // nothing is downloaded or installed; no driver anywhere throws.
                driver = DriverManager.GetLocalDriverInfo(directPrinter.DriverId);
                if (driver == null)
                {
                    throw new InvalidOperationException($"Driver '{directPrinter.DriverId}' not found");
                }
                return (driver, null);
            }

            context?.Progress("Getting driver and profile from cloud");
            // Both files are fetched before InstallDriver runs; a null config file is only logged,
            // and the queue is later installed without one.
            var driverPackageFile = DriverManager.EnsureDriverDownloaded(driver, context);
            var driverConfigFile = DriverManager.EnsureDriverConfigDownloaded(driver, configuration, context);
            if (driverConfigFile == null)
            {
                // create queue with default queue configuration
                Logger.LogError($"[QueueManager.PrepareDriverAndQueueConfig] DirectPrinter's configuration {directPrinter.ConfigurationId} is not found on the cloud, check if it is deleted.");
            }
            context?.Progress("Installing driver...");
            _printersSupport.InstallDriver(driver, driverPackageFile);
            return (driver, driverConfigFile);
        }

        private IEnumerable<DirectPrinter> ListDirectQueues()
        {
            var queues = _printersSupport.ListDirectPrintQueues();
            // With nothing being installed, the OS list is returned unchanged.
            if (_queuesInstalling.Count == 0)
            {
                return queues;
            }

            Logger.Log($"[QueueManager.ListInstalledQueues] Add and mark {_queuesInstalling.Count} queues being installed to result.");
            // Queues without a QueueId are left out of the lookup but are still returned through
            // queues.
            var map = ToDictionary(queues.Where(x => x.QueueId != Guid.Empty));
            var toAdd = new List<DirectPrinter>();
            // Creations already listed by the OS are marked in place; the others are added from
            // the stored descriptor. Example: "Lobby" being installed and not yet in the OS list
            // is added with Status Installing and DisplayName "Lobby ...".
            foreach (var pair in _queuesInstalling)
            {
                if (!map.TryGetValue(pair.Key, out var printer))
                {
                    printer = DirectPrinter.FromDirectPrinterQueueDto(pair.Value);
                    toAdd.Add(printer);
                }

                printer.Status = DirectPrinterQueueStatus.Installing;
                printer.DisplayName = printer.QueueName + " ...";
            }

            return queues.Concat(toAdd);
        }

        private static Guid ParseConfigurationId(string configurationId)
        {
            // "*" means no specific configuration and maps to Guid.Empty, which UploadTempQueue
            // reads as keeping the generated id.
            if (configurationId == "*")
            {
                return Guid.Empty;
            }
            
            if (Guid.TryParse(configurationId, out var guid))
            {
                return guid;
            }
            
            throw new OperationManager.OperationException("Config ID not a GUID - " + configurationId);
        }

        #endregion

        #region SyncMethods

        private void SyncQueues(bool dontThrow = false)
        {
            try
            {
                // The counter lets one sync run and one wait on _syncLock in SyncDeployedQueues; a
                // third concurrent call sees 3 and returns. Example: logon and location syncs
                // overlap, and then an identity sync arrives while both are pending, so it is
                // skipped.
                var runningInstances = Interlocked.Increment(ref _runningSyncInstances);
                Logger.Log($"[QueueManager.SyncQueues] {runningInstances}");
                if (runningInstances > 2)
                {
                    Logger.Log("[QueueManager.SyncQueues] Skip since there is already a pending instance.");
                    return;
                }

                SyncDeployedQueues();
            }
            catch (Exception e) when (dontThrow)
            {
                // Because of the filter, exceptions are caught only when dontThrow is set;
                // otherwise they reach the caller, and the counter is still decremented in
                // finally.
                Logger.LogError(e, $"[QueueManager.SyncQueues]");
            }
            finally
            {
                // Also runs for skipped calls, since every call incremented the counter.
                Interlocked.Decrement(ref _runningSyncInstances);
            }
        }

        private void SyncDeployedQueues()
        {
            if (!SyncPrerequisiteCheck(true))
            {
                Logger.Log("[QueueManager.SyncDeployedQueues] Prerequisite not met. Skip.");
                return;
            }

            // one sync at a time
            lock (_syncLock)
            {
                // Runs before the installed queues are listed below.
                QueueRecovery.DeleteBrokenQueues();

                var stopwatch = Stopwatch.StartNew();
                // Location is taken with the services' cache limit as passed to GetLocation; without one,
                // the all-F GUID asks for queues not tied to a location.
                var location = _locationManager.GetLocation(LocationManager.LocationDataCacheTimeoutForServices);
                Logger.Log($"[QueueManager.SyncDeployedQueues] Current location: {location}");

                // An empty deployment list means every installed queue with a QueueId that is not
                // user-created gets deleted.
                var beaconQueues = GetOsSpecificDeploymentQueues(location?.Id ?? NoLocationGuid)?.ToList() ?? new List<DirectPrinter>();
                Logger.Log($"[QueueManager.SyncDeployedQueues] Beacon queues: {beaconQueues.Count}. Auto deploy queues: {beaconQueues.Count(x => x.AutoInstall)}.");

                // Queues without a QueueId are not managed and are left alone by the sync.
                var existingQueues = _printersSupport.ListDirectPrintQueues().Where(x => x.QueueId != Guid.Empty).ToList();
                Logger.Log($"[QueueManager.SyncDeployedQueues] Existing queues: {existingQueues.Count}. User created queues: {existingQueues.Count(x => x.CreatedByUser == true)}");

                SyncExistingQueueAndDeploymentQueues(existingQueues, beaconQueues);
                Logger.Log($"[QueueManager.SyncDeployedQueues] Done in {stopwatch.ElapsedMilliseconds}ms.");
            }
        }

        private IEnumerable<DirectPrinter> GetOsSpecificDeploymentQueues(Guid locationId)
        {
            // Everything fetched is cached before filtering, so TryCreateQueue can find asset ids
            // even for queues this OS skips; on macOS only IPP over HTTP queues are kept.
            var deploymentQueues = GetDeploymentQueuesFromCloud(locationId).ToList();
            AddToDirectPrinterCache(deploymentQueues);

            return Utilities.MacOS ? deploymentQueues.Where(x => x.QueueType == DirectPrinterQueueType.IPPOverHTTP) : deploymentQueues;
        }

        private void AddToDirectPrinterCache(IEnumerable<DirectPrinterQueueDto> printers)
        {
            if (printers == null)
            {
                return;
            }

            foreach (var printer in printers)
            {
                // Entries expire after DirectPrinterCacheExpirySeconds; the key is the QueueId
                // string, the same form that GetFromDirectPrinterCache looks up.
                _directPrinterDtoCache.Add(printer.QueueId.ToString(), printer, DirectPrinterCacheExpirySeconds);
            }
        }

        private DirectPrinterQueueDto GetFromDirectPrinterCache(Guid queueId)
        {
            return _directPrinterDtoCache.TryGetValue<DirectPrinterQueueDto>(queueId.ToString(), out var printer) ? printer : null;
        }

        private IEnumerable<DirectPrinter> GetDeploymentQueuesFromCloud(Guid locationId)
        {
            var deploymentQueues = new List<DirectPrinter>();

            // Count drives the per-user lambda, so every logged-on user is queried. A user counts
            // as a success only when a token exists and the call returns without throwing; a null
            // response adds nothing but still counts.
            var successCount = _desktopUserManager.ListLoggedOnUsers().Count(user =>
            {
                try
                {
                    var bearerToken = _userTokenManager.GetExistingUserAccessTokenAsync(user).Result;
                    if (!string.IsNullOrEmpty(bearerToken))
                    {
                        deploymentQueues.AddRange(_cloudApiGateway.GetPrintQueueDeployment(locationId, bearerToken) ?? Array.Empty<DirectPrinter>());
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError($"[QueueManager.GetDeploymentQueues] Unable to get deployed queues for user '{user}' - {e.Message}");
                }
                return false;
            });

            // at least one user succeeded
            if (successCount > 0)
            {
                // Queues deployed to several users are merged by QueueId, keeping the first copy.
                // Example: users U1 and U2 both receive queue Q, and only U1's Q is kept.
                return deploymentQueues.GroupBy(q => q.QueueId).Select(q => q.First());
            }

            // This fallback runs whenever no user succeeded: no logged-on users, no tokens, or
            // every call failed.
            Logger.Log("[QueueManager.GetDeploymentQueues] There are no registered users. Query for queues not constrained by user permissions.");
            return _cloudApiGateway.GetPrintQueueDeployment(locationId, null);
        }

        #endregion

        #region ResetOnSchedule

        private void ApplyQueueConfigurations()
        {
            if (!SyncPrerequisiteCheck(true))
            {
                Logger.LogVerbose("[QueueManager.ApplyQueueConfigurations] Prerequisite not met. Skip.");
                return;
            }

            Logger.LogVerbose("[QueueManager.ApplyQueueConfigurations] Apply queue configurations.");

            // Only managed queues with an interval above zero are reset, so null or zero intervals
            // are skipped; each failed reset adds one to errorCount.
            var errorCount = _printersSupport.ListDirectPrintQueues()
                                            .Where(q => q.QueueId != Guid.Empty && 
                                                        q.ApplyConfigIntervalMinutes is > 0)
                                            .Count(q => !ResetQueueConfiguration(q));

            if (errorCount > 0)
            {
                Logger.LogVerbose($"[QueueManager.ApplyQueueConfigurations] Encountered {errorCount} error(s)");
            }
        }

        private bool ResetQueueConfiguration(DirectPrinter printer)
        {
            // Also used as the scheduled reset callback. Every type except IPPOverHTTP, including
            // IPPOverHTTPS, is reapplied through UpdateManagedQueue, which prepares the driver and
            // config again; IPPOverHTTP reapplies its IPP configuration with no tag update or
            // event.
            printer.ConfigurationLastResetTime = DateTime.UtcNow;
            return printer.QueueType != DirectPrinterQueueType.IPPOverHTTP ? UpdateManagedQueue(printer) : ApplyIppQueueConfiguration(printer);
        }

        #endregion

        #region Event Handlers

        private void OnUserLoggedOn(object sender, UserLogonEventArgs e)
        {
            Logger.Log($"[QueueManager.OnUserLoggedOn] User {e.User}");
            // Sync errors are logged, not thrown, so the configuration apply and the schedule
            // decision still run.
            SyncQueues(dontThrow:true);
            Logger.Log("[QueueManager.OnUserLoggedOn] ApplyQueueConfigurations");
            ApplyQueueConfigurations();
            // Checked again after the sync, so the schedule follows the current feature state even
            // when sync and apply were skipped.
            if (SyncPrerequisiteCheck(true))
            {
                _resetOnScheduleManager.StartResetOnSchedule();
            }
            else
            {
                _resetOnScheduleManager.StopResetOnSchedule();
            }
        }

        private void OnLocationChanged(object sender, LocationChangedEventArgs args)
        {
            Logger.Log($"[QueueManager.OnLocationChanged] Sync queue because of {args}");
            // Runs on the thread that raised LocationChanged, which waits until the sync finishes
            // or is skipped.
            SyncQueues(true);
        }

        private void OnUserIdentityAdded(object sender, IdentityAddedEventArgs e)
        {
            Logger.Log($"[QueueManager.OnUserIdentityAdded] {e.User}");
            // Runs on the thread pool so the identity event returns at once; with dontThrow set,
            // errors are logged rather than thrown.
            Task.Run(() => SyncQueues(true));
        }

        #endregion
    }
}
