/*
 * Tracks the current print location. When auto-detect is on, it re-evaluates the location from
 * cached cloud location configurations and local network info; a manual choice is kept as it is.
 * GetLocation, SetLocation, Refresh and network-change notifications all lead into
 * SetCurrentLocation, which runs under one lock and saves the adopted location to a secure file.
 * It fires LocationChanged only when the location id changes. A configured initial location fills
 * in when auto-detection matches no id, and it is retired once a non-default location with an id
 * is adopted. Two cached getters sit in front of the cloud calls, and each entry point sets their
 * expiry before use.
 */
using System;
using System.IO;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.LocalNetworkInfoProvider;
using ElteLix.SecurePullPrint.Service.Utils;
using Evritro.Mps.SecurePullPrint.Interfaces;
using System.Threading.Tasks;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service
{
    internal class LocationManager : ILocationManager, IDisposable
    {
        // Cache expire time in seconds for services
        internal const int LocationDataCacheTimeoutForServices = 12 * 60 * 60;

        // Cache expire time in seconds for UI
        internal const int LocationDataCacheTimeoutForUi = 10;

        /// <summary>
        /// reference to <see cref="ILocationEvaluator"/>.
        /// </summary>
        private readonly ILocationEvaluator _locationEvaluator;

        /// <summary>
        /// reference to <see cref="ILocalNetworkInfoProvider"/>.
        /// </summary>
        private readonly ILocalNetworkInfoProvider _networkInfoProvider;

        /// <summary>
        ///  filename to cache <see cref="ListLocationsResponse"/>
        /// </summary>
        private const string LocationsFilename = "Locations.dat";
        /// <summary>
        /// Stores the InitialLocation record, including its Retired flag, so retirement is still in
        /// effect after a restart.
        /// </summary>
        private const string InitialLocationFilename = "InitialLocation.dat";

        /// <summary>
        /// filename to cache <see cref="LocationInfo"/>
        /// </summary>
        private const string LastKnownLocationFilename = "LastKnownLocation.dat";
        
        /// <summary>
        /// filename to cache <see cref="LocationConfigurations"/>
        /// </summary>
        private const string LocationConfigurationsFilename = "LocationConfigurations.dat";

        /// <summary>
        /// Cached value getter of <see cref="ListLocationsResponse"/>.
        /// </summary>
        private readonly CachedGetterWithDateUpdated<ListLocationsResponse> _locationsResponseCachedGetterWithDateUpdated;

        /// <summary>
        /// Cached value getter of <see cref="LocationConfigurations"/>.
        /// </summary>
        private readonly CachedGetterWithDateUpdated<LocationConfigurations> _locationConfigurationsCachedGetterWithDateUpdated;

        /// <summary>
        /// Get/Set restricted by <see cref="_currentLocationLock"/>.
        /// </summary>
        private LocationInfo _currentLocation;

        /// <summary>
        /// Loaded from file or created from the constructor argument; it stays null when neither
        /// supplies one, and every reader below checks for null.
        /// </summary>
        private readonly InitialLocation _initialLocation;

        /// <summary>
        /// protect <see cref="_currentLocation"/> from threads calling
        /// <see cref="GetLocation"/>, <see cref="SetLocation"/> and <see cref="SetCurrentLocation"/>.
        /// </summary>
        private readonly object _currentLocationLock;

        /// <summary>
        /// represents the cache of <see cref="_currentLocation"/>
        /// </summary>
        private readonly SecureFileStore _lastKnownLocationFileStore;

        private readonly SecureFileStore _initialLocationFileStore;

        /// <summary>
        /// When true, LocationChanged handlers run on the calling thread while the lock is still
        /// held, instead of being queued to the thread pool.
        /// </summary>
        internal bool UnitTestsFireChangeEventSynchronously { get; set; }

        /// <summary>
        /// Construct the instance of <see cref="LocationManager"/>.
        /// </summary>
        /// <param name="persistFolderPath">folder where to cache resources from cloud and last-known location.</param>
        /// <param name="locationEvaluator"><see cref="ILocationEvaluator"/></param>
        /// <param name="cloudApiGateway"><see cref="ICloudApiGateway"/></param>
        /// <param name="networkInfoProvider"><see cref="ILocalNetworkInfoProvider"/></param>
        public LocationManager(string persistFolderPath, ILocationEvaluator locationEvaluator, ICloudApiGateway cloudApiGateway, ILocalNetworkInfoProvider networkInfoProvider, Guid? initialLocationId = null)
        {
            _currentLocationLock = new object();   

            _locationEvaluator = locationEvaluator ?? throw new ArgumentNullException(nameof(locationEvaluator));

            // The gateway is not stored; only its ListLocations and GetLocationConfigurations
            // methods are handed to the cached getters below.
            if (cloudApiGateway == null) throw new ArgumentNullException(nameof(cloudApiGateway));

            _networkInfoProvider = networkInfoProvider ?? throw new ArgumentNullException(nameof(networkInfoProvider));

            if (persistFolderPath == null)
                throw new ArgumentNullException(nameof(persistFolderPath));
            // Null was rejected just above, so this check only catches an empty string.
            if (string.IsNullOrEmpty(persistFolderPath))
                throw new ArgumentException("[LocationManager] persistFolderPath is null or empty");
            // Makes sure the folder exists before the four file paths below are built inside it.
            Directory.CreateDirectory(persistFolderPath);

            _locationsResponseCachedGetterWithDateUpdated = new CachedGetterWithDateUpdated<ListLocationsResponse>
                (Path.Combine(persistFolderPath, LocationsFilename), cloudApiGateway.ListLocations);

            _locationConfigurationsCachedGetterWithDateUpdated = new CachedGetterWithDateUpdated<LocationConfigurations>
                (Path.Combine(persistFolderPath, LocationConfigurationsFilename), cloudApiGateway.GetLocationConfigurations);

            _lastKnownLocationFileStore = new SecureFileStore(Path.Combine(persistFolderPath, LastKnownLocationFilename));
            _initialLocationFileStore = new SecureFileStore( Path.Combine(persistFolderPath, InitialLocationFilename));

            // Restores the last adopted location, so a manual choice stays in effect after a
            // restart; if this yields null, the first GetLocation evaluates a new one.
            _currentLocation = _lastKnownLocationFileStore.LoadFromFile<LocationInfo>();

            _initialLocation = _initialLocationFileStore.LoadFromFile<InitialLocation>();

            // Subscribed only after both stores are loaded, so a network change sees the restored
            // state; Dispose removes the handler.
            _networkInfoProvider.NetworkChanged += NetworkChanged;

            // A constructor id overrides the stored one only when it differs. Only LocationId is
            // replaced, so the stored name and Retired flag carry over. The override stays in
            // memory until RetireInitialLocation saves the record.
            if (initialLocationId != null && _initialLocation?.LocationId != initialLocationId) {
                if (_initialLocation == null) {
                    _initialLocation = new InitialLocation();
                }
                _initialLocation.LocationId = initialLocationId;
            }
            Logger.Log($"[LocationManager.ctor] Constructed with persist folder '{persistFolderPath}'; Initial location '{_initialLocation}'");
        }

        /// <summary>
        /// Fired by <see cref="SetCurrentLocation"/> when the location id changes.
        /// </summary>
        public event EventHandler<LocationChangedEventArgs> LocationChanged;

        /// <summary>
        /// The caller's expiry sets how old the cached location configurations may be for this
        /// evaluation: LocationDataCacheTimeoutForUi is 10 s, against the 43200 s (12 h) default.
        /// </summary>
        public LocationInfo GetLocation(int cacheExpiredInSeconds = LocationDataCacheTimeoutForServices)
        {
            // Monitor locks are reentrant, so the nested locks taken by SetCurrentLocation on this
            // same thread do not deadlock.
            lock (_currentLocationLock)
            {
                _locationConfigurationsCachedGetterWithDateUpdated.CacheExpireTimeSpan = TimeSpan.FromSeconds(cacheExpiredInSeconds);

                // A null current location or auto-detect mode triggers evaluation; a manual
                // location is returned without reading the network or the cache.
                if (_currentLocation?.AutoDetect ?? true)
                {
                    //Relaunch Desktop UI may cause _currentLocation==null, so re-evaluate is require here
                    SetCurrentLocation(LocationChangedEventArgs.GetLocation, _currentLocation);
                }
                return _currentLocation;
            }
        }

        /// <summary>
        /// Convert <see cref="LocationInfoForLocalUi"/> to <see cref="LocationInfo"/> then <see cref="SetCurrentLocation"/>.
        /// </summary>
        public bool SetLocation(LocationInfoForLocalUi locationForUi)
        {
            if (locationForUi == null) throw new ArgumentNullException(nameof(locationForUi));

            Logger.Log($"[LocationManager.SetLocation] Set location to {locationForUi}");

            // Only AutoDetect, Id and Path (as Name) are copied. With AutoDetect true, the id is
            // ignored because SetCurrentLocation evaluates instead.
            var locationInfo = new LocationInfo()
            {
                AutoDetect = locationForUi.AutoDetect,
                Id = locationForUi.Id, // cannot null
                Name = locationForUi.Path
            };

            // ByManualChange is the only trigger allowed to replace a known location with one that
            // has no id.
            return SetCurrentLocation(LocationChangedEventArgs.ByManualChange, locationInfo);
        }

        public Location[] ListLocationsForUi()
        {
            lock (_currentLocationLock)
            {
                // Returns null when the getter yields no response; the expiry is set to the
                // 12-hour value on every call.
                _locationsResponseCachedGetterWithDateUpdated.CacheExpireTimeSpan = TimeSpan.FromSeconds(LocationDataCacheTimeoutForServices);
                return _locationsResponseCachedGetterWithDateUpdated.Get()?.Locations;
            }
        }

        public void Dispose()
        {
            // Detaches from the provider so network changes no longer reach this instance.
            _networkInfoProvider.NetworkChanged -= NetworkChanged;
        }

        /// <summary>
        /// Called by GetLocation, SetLocation, NetworkChanged and Refresh.
        /// A new location without id only replaces an existing location on <see cref="LocationChangedEventArgs.ByManualChange"/>.
        /// </summary>
        private bool SetCurrentLocation(LocationChangedEventArgs args, LocationInfo location)
        {
            lock (_currentLocationLock)
            {
                // Manual locations (AutoDetect false) are taken as given. Null or auto-detect
                // inputs are replaced by a fresh evaluation, which throws if the evaluator returns
                // null.
                var newLocation = location?.AutoDetect == false ? location : EvaluateLocation();

                // Example: the current id is A, evaluation finds no id, and the trigger is
                // ByNetworkChange; A is kept and false is returned. The same result under
                // ByManualChange falls through and can replace A.
                if ((newLocation?.Id == null) && (_currentLocation != null) && (args != LocationChangedEventArgs.ByManualChange))
                {
                    Logger.Log($"[LocationManager.SetCurrentLocation] New location is unknown. Leave the existing '{_currentLocation}'");
                    return false;
                }

                // Reached with a null location only when there was no current location or the
                // trigger was manual.
                if (newLocation == null)
                {
                    Logger.LogError("[LocationManager.SetCurrentLocation] newLocation shouldn't be null. Ignore and returning false");
                    return false;
                }

                // Four fields are compared. A change in any of them stores the new location, but
                // only an id change raises LocationChanged.
                var changedId = newLocation?.Id != _currentLocation?.Id;
                var changedAutoMode = newLocation.AutoDetect != _currentLocation?.AutoDetect;
                var changedIsDefault = newLocation.IsDefault != _currentLocation?.IsDefault;
                var changedMatchRules = !newLocation.MatchedRules.IsEquivalent(_currentLocation?.MatchedRules);
                // Example: the same id and mode with identical rules returns false and writes
                // nothing to disk.
                if (!changedId && !changedAutoMode && !changedIsDefault && !changedMatchRules)
                {
                    Logger.Log($"[LocationManager.SetCurrentLocation] Location changes to {newLocation} by {args} (no change)");
                    return false;
                }

                // Applied initial locations carry IsDefault true, so adopting one does not retire
                // it. Any other location with an id, including a manual choice, retires it.
                if (newLocation != null && newLocation.Id != null && !newLocation.IsDefault)
                {
                    RetireInitialLocation();
                }

                _currentLocation = newLocation;

                // Saved on every accepted change, including changes that keep the id, so the
                // constructor can restore the exact state.
                _lastKnownLocationFileStore.SaveToFile(_currentLocation);

                // Example: moving from id A to id A with different matched rules is saved
                // silently; moving to id B also notifies listeners.
                if (changedId)
                {
                    FireLocationChangedEvent(args);
                }
                Logger.Log($"[LocationManager.SetCurrentLocation] Location changes to {newLocation} by {args}");
                return true;
            }
        }

        /// <summary>
        /// Called by SetCurrentLocation.
        /// Get locationConfigurations from cloud and networkInfoRecords from local, then do the calculation.
        /// </summary>
        private LocationInfo EvaluateLocation()
        {
            Logger.Log("[LocationManager.EvaluateLocation] GetLocationConfigurations");
            // Uses whatever expiry the last entry point set; an expired cache fetches again
            // through GetLocationConfigurations.
            var locationConfigurations = _locationConfigurationsCachedGetterWithDateUpdated.Get();
            
            var networkInfoRecords = _networkInfoProvider.GetLocalNetworkInfo();

            // A null evaluation is thrown as an error rather than passed on, so the rest of
            // SetCurrentLocation never sees a null from here.
            var newLocationInfo = _locationEvaluator.EvaluateCurrentLocation(locationConfigurations, networkInfoRecords)
                ?? throw new InvalidOperationException(nameof(EvaluateLocation));

            return ApplyInitialLocationWhenNeeded(newLocationInfo);
        }

        /// <summary>
        /// Fills the gap only when auto-detection matched no id and the initial location still has
        /// an id and is not retired; results with an id are returned unchanged.
        /// </summary>
        private LocationInfo ApplyInitialLocationWhenNeeded(LocationInfo info)
        {
            //InitialLocation has higher priority than DefaultLocation
            if (info.AutoDetect && info.Id == null && _initialLocation?.CanApply == true)
            {
                // Null means the id is not in the location tree, in which case the unmatched
                // result is kept.
                var newLocation = GetInitialLocation(_initialLocation);
                if (newLocation != null)
                {
                    Logger.Log($"[LocationManager.ApplyInitialLocationWhenNeeded] Applied initial location {newLocation.Id} '{newLocation.Name}'");
                    // Builds a fresh object that carries only AutoDetect over from info; any other
                    // fields of info are dropped.
                    info = new LocationInfo()
                    {
                        AutoDetect = info.AutoDetect,
                        IsDefault = true,
                        Id = newLocation.Id,
                        Name = newLocation.Name,
                    };
                }
            }
            return info;
        }

        /// <summary>
        /// Disables the initial location behavior.
        /// Called by <see cref="LocationManager.SetCurrentLocation"/> when newLocation.Id != null
        /// and newLocation is not the default location.
        /// </summary>
        private void RetireInitialLocation()
        {
            lock (_currentLocationLock)
            {
                // Retirement is one-way: nothing in this class sets Retired back to false, so a
                // second call does nothing.
                if (_initialLocation == null || _initialLocation.Retired) return;
                _initialLocation.Retired = true;
                // This is the only write of the initial-location file, so the constructor's id
                // override reaches disk only here.
                _initialLocationFileStore.SaveToFile(_initialLocation);
                Logger.Log($"[LocationManager.RetireInitialLocation] {_initialLocation}");
            }
        }

        /// <summary>
        /// called by <see cref="ILocalNetworkInfoProvider.NetworkChanged"/>.
        /// </summary>
        private void NetworkChanged(object sender, EventArgs e)
        {
            // Both getters go back to the 12-hour expiry, which replaces any short expiry set by
            // an earlier GetLocation call.
            _locationConfigurationsCachedGetterWithDateUpdated.CacheExpireTimeSpan = 
                _locationsResponseCachedGetterWithDateUpdated.CacheExpireTimeSpan = TimeSpan.FromSeconds(LocationDataCacheTimeoutForServices);

            // With a manual current location, this compares it with itself and returns false;
            // otherwise the location is evaluated again for the new network.
            SetCurrentLocation(LocationChangedEventArgs.ByNetworkChange, _currentLocation);
        }

        /// <summary>
        /// Called by SetCurrentLocation.
        /// </summary>
        private void FireLocationChangedEvent(LocationChangedEventArgs args)
        {
            // Example: a handler that calls GetLocation runs fine here on the same thread because
            // the lock is reentrant.
            if (UnitTestsFireChangeEventSynchronously)
            {
                SafeFireLocationChangedEvent();
            }
            else
            {
                // Handlers are queued to the thread pool, so this thread returns and releases the
                // lock without waiting for them; a queued handler that calls GetLocation waits for
                // that lock.
                Task.Run(SafeFireLocationChangedEvent);
            }

            // Captures args from the enclosing call and runs the event through NoThrow.Run, tagged
            // with this method's name.
            bool SafeFireLocationChangedEvent()
            {
                return NoThrow.Run(() =>
                {
                    LocationChanged?.Invoke(this, args);
                }, nameof(FireLocationChangedEvent));
            }
        }

        public void Refresh() {
            // Forces evaluation with the ByRefresh trigger, which, like a network change, keeps a
            // known location when evaluation finds no id.
            SetCurrentLocation(LocationChangedEventArgs.ByRefresh, _currentLocation);
        }


        /// <summary>
        /// Depth-first pre-order search: a node is checked before its children, and the first match
        /// in child order wins. A node with no children returns null.
        /// </summary>
        private static Location FindLocation(Location node, System.Guid locationId)
        {
            if (node != null && node.Id == locationId) return node;
            if (node == null) return null;
            return node.Children?.Select(x => FindLocation(x,locationId)).FirstOrDefault(x => x != null);
        }

        private Location GetInitialLocation(InitialLocation initLocation)
        {
            // A retired or id-less initial location is never looked up.
            if (initLocation?.LocationId == null || initLocation.Retired) return null;
            var treeRoots = GetLocationTreeRoot();
            // Searches each root tree in order and keeps the first hit; a null location list gives
            // null.
            var found = treeRoots?.Select(x => FindLocation(x, initLocation.LocationId.Value)).FirstOrDefault(x => x != null);
            if (found == null)
            {
                // A missing id is only logged; ApplyInitialLocationWhenNeeded then keeps the
                // unmatched evaluation result.
                Logger.LogError(
                    $"[LocationManager.GetInitialLocation] InitialLocation '{_initialLocation}' found not match in current location tree.");
            }
            return found;


            Location[] GetLocationTreeRoot()
            {
                //The cached getter also works offline and avoids a slow cloud call.
                lock (_currentLocationLock)
                {
                    return _locationsResponseCachedGetterWithDateUpdated.Get()?.Locations;
                }
            }
        }
    }
}
