/*
 * Resolves each user's data privacy region and the data protection settings it leads to. It keeps
 * the cloud's region list and per-user answers in memory and, when a cache folder is given, in two
 * files under it. The constructor seeds both caches from those files, GetRegions fetches the list
 * on demand, and Refresh re-fetches it and marks user entries stale. A stale or missing user entry
 * is re-read from the cloud, which may write a default fallback region back. User entries are
 * saved to disk only when a value changes or is set explicitly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Utils;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    internal class DataPrivacyManager : IDataPrivacyManager
    {
        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly IUserTokenManager _userTokenManager;
        /// <summary>
        /// Supplies the deployment-wide default region code, consulted before the customer default
        /// from the region list when a user has no region.
        /// </summary>
        private readonly Func<string> _defaultDataPrivacyRegionProvider;
        /// <summary>
        /// Both paths stay null without a cache folder, which makes every load return null or an
        /// empty map and every save do nothing.
        /// </summary>
        private readonly string _userRegionCacheFile;
        private readonly string _regionsCacheFile;
        /// <summary>
        /// Keyed by the lowercased name@domain from CacheKeyFor and compared case-insensitively, so
        /// keys read from disk in any casing still match.
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheableUserRegion> _userPrivacyRegionCache;
        /// <summary>
        /// Null until the first cloud fetch or successful file load; replaced as a whole by Refresh
        /// and GetRegions.
        /// </summary>
        private DataPrivacyRegionForScout[] _privacyRegionsCache;
        public DataPrivacyManager(ICloudApiGateway cloudApiGateway, IUserTokenManager userTokenManager, Func<string> defaultDataPrivacyRegionProvider, string cacheFolder = null)
        {
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            _userTokenManager = userTokenManager ?? throw new ArgumentNullException(nameof(userTokenManager));
            _defaultDataPrivacyRegionProvider = defaultDataPrivacyRegionProvider ?? throw new ArgumentNullException(nameof(defaultDataPrivacyRegionProvider));

            _userRegionCacheFile = string.IsNullOrEmpty(cacheFolder) ? null : Path.Combine(cacheFolder, "UserRegion.cache");
            _regionsCacheFile = string.IsNullOrEmpty(cacheFolder) ? null : Path.Combine(cacheFolder, "Regions.cache");

            // Entries whose value loaded as null are dropped, because GetUserDataPrivacyRegion
            // reads CacheDirty on any entry it finds.
            _userPrivacyRegionCache = new ConcurrentDictionary<string, CacheableUserRegion>(
                LoadUserRegionCacheNothrow().Where(x => x.Value != null),
                StringComparer.OrdinalIgnoreCase  
            );

            _privacyRegionsCache = LoadRegionsCacheNothrow();
        }

        /// <summary>
        /// Re-fetches the region list, which also rewrites the regions file. Up to 4096 user
        /// entries are kept but flagged dirty, so the next lookup re-queries the cloud yet can
        /// still return them if that call throws; above 4096 the map is emptied to bound its size.
        /// The user region file is not rewritten here.
        /// </summary>
        public void Refresh()
        {
            Logger.Log("[DataPrivacyManager.Refresh] Clear cache and re-sync regions.");
            _privacyRegionsCache = GetDataPrivacyRegions();
            if (_userPrivacyRegionCache.Count > 4096)
            {
                _userPrivacyRegionCache.Clear();
            }
            else
            {
                foreach (var c in _userPrivacyRegionCache.Values)
                {
                    c.CacheDirty = true;
                }
            }
        }

        /// <summary>
        /// A null cache, from no file or no earlier fetch, triggers a cloud call whose result is
        /// also saved to the regions file.
        /// </summary>
        public DataPrivacyRegionForScout[] GetRegions()
        {
            if (_privacyRegionsCache == null)
            {
                _privacyRegionsCache = GetDataPrivacyRegions();
            }
            return _privacyRegionsCache;
        }

        public string GetDeploymentDefaultRegion()
        {
            return _defaultDataPrivacyRegionProvider();
        }

        /// <summary>
        /// Returns the RegionCode of the first region flagged IsDefault, or null when no region is.
        /// </summary>
        public string GetCustomerDefaultRegion()
        {
            var regions = GetRegions();
            return regions.FirstOrDefault(x => x.IsDefault)?.RegionCode;
        }

        /// <summary>
        /// A clean cached entry is returned without any cloud call. Otherwise the cloud is asked;
        /// if that throws, the previous entry is returned even when dirty, or null when there was
        /// none, so an outage yields stale data instead of an error.
        /// </summary>
        public UserDataPrivacyRegion GetUserDataPrivacyRegion(IUser user)
        {
            var cacheKey = CacheKeyFor(user);
            if (_userPrivacyRegionCache.TryGetValue(cacheKey, out var existing) && !existing.CacheDirty)
            {
                Logger.Log($"[DataPrivacyManager.GetUserDataPrivacyRegion] Return cached region for '{user}', Region={existing.RegionCode}, Fallback={existing.FallbackRegionCode}");
                return existing;
            }

            UserDataPrivacyRegion result;
            try
            {
                result = GetUserRegionFromCloud(user);
            }
            catch (Exception e)
            {
                Logger.LogError("[DataPrivacyManager.GetUserDataPrivacyRegion] Return cached region due to exception " + e.Message);
                return existing; 
            }

            // A null answer means the user has no access token yet; evicting the entry makes the
            // next call ask the cloud again.
            if (result == null)
            {
                _userPrivacyRegionCache.TryRemove(cacheKey, out _);
                return null; 
            }

            // A new CacheableUserRegion starts with CacheDirty false, so this replaces a dirty
            // entry with a clean one.
            _userPrivacyRegionCache[cacheKey] = CacheableUserRegion.From(result);
          
            // The file is rewritten only for a new user or a changed code, compared ordinally, so
            // re-validating unchanged entries after Refresh causes no disk write.
            if (existing == null
                || existing.RegionCode != result.RegionCode
                || existing.FallbackRegionCode != result.FallbackRegionCode)
            {
                SaveUserRegionCacheNothrow(_userPrivacyRegionCache);
            }

            Logger.Log($"[DataPrivacyManager.GetUserDataPrivacyRegion] Return region for '{user}', Region={result.RegionCode}, Fallback={result.FallbackRegionCode}");
            return result;
        }

        /// <summary>
        /// The cache and file are updated only after the cloud call returns, so a failed cloud
        /// update leaves the cached entry as it was.
        /// </summary>
        public void SetUserDataPrivacyRegion(IUser user, UserDataPrivacyRegion region)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (region == null) throw new ArgumentNullException(nameof(region));

            // '*' becomes an empty RegionCode that keeps the given fallback, which
            // GetUserDataProtectionSettings then resolves through FallbackRegionCode.
            if (region.RegionCode == "*")
            {
                region = new UserDataPrivacyRegion
                {
                    RegionCode = string.Empty,
                    FallbackRegionCode = region.FallbackRegionCode
                };
            }

            var cacheKey = CacheKeyFor(user);
            // Unlike the read path, a missing token here is an error rather than a null result.
            var accessToken = _userTokenManager.GetExistingUserAccessTokenAsync(user, false).GetAwaiter().GetResult();
            if (accessToken == null || string.IsNullOrEmpty(accessToken))
            {
                throw new InvalidOperationException("Cannot update user's data privacy region. User identity not yet acquired.");
            }
            _cloudApiGateway.SetUserDataPrivacyRegion(user, region, accessToken);
            _userPrivacyRegionCache[cacheKey] = CacheableUserRegion.From(region);
            SaveUserRegionCacheNothrow(_userPrivacyRegionCache);
        }

        /// <summary>
        /// Uses RegionCode, or FallbackRegionCode when RegionCode is empty, and looks it up
        /// case-insensitively in the region list; for example RegionCode '' with fallback 'eu'
        /// matches a region coded 'EU'. An unmatched code falls back to the IsDefault region, and
        /// null comes back when the user has no entry or nothing matches.
        /// </summary>
        public DataProtectionSettings GetUserDataProtectionSettings(IUser user)
        {
            var regionForUser = GetUserDataPrivacyRegion(user);
            if (regionForUser == null) return null;

            var regionCode = regionForUser.RegionCode;
            if (string.IsNullOrEmpty(regionCode))
            {
                regionCode = regionForUser.FallbackRegionCode;
            }

            var allNames = GetRegions();
            var region = allNames.FirstOrDefault(r => StringComparer.OrdinalIgnoreCase.Equals(r.RegionCode, regionCode));
            if (region == null)
            {
                Logger.Log($"[DataPrivacyManager.GetUserDataProtectionSettings] User '{user}' region '{regionCode}' has no match in current regions.");
                region = allNames.FirstOrDefault(r => r.IsDefault);
            }
            return region?.DataProtection;
        }

        /// <summary>
        /// Returns null when the user has no access token. When the cloud reports no RegionCode,
        /// the default comes from the deployment provider or, if that is empty, the list's
        /// IsDefault region; if it differs case-insensitively from the user's fallback, it is
        /// written to the cloud as the new fallback. Example: cloud gives '' and fallback 'US',
        /// provider gives '', list default is 'EU': the fallback is set to 'EU' and, on success,
        /// the result shows 'EU'.
        /// </summary>
        private UserDataPrivacyRegion GetUserRegionFromCloud(IUser user)
        {
            var accessToken = _userTokenManager.GetExistingUserAccessTokenAsync(user, false).GetAwaiter().GetResult();
            if (accessToken == null || string.IsNullOrEmpty(accessToken))
            {
                Logger.Log($"[DataPrivacyManager.GetUserRegionFromCloud] Return null to indicate '{user}' identity not yet acquired.");
                return null;
            }

            var result = _cloudApiGateway.GetUserDataPrivacyRegion(user, accessToken);
            if (string.IsNullOrEmpty(result.RegionCode))
            {
                var defaultRegion = _defaultDataPrivacyRegionProvider();
                if (string.IsNullOrEmpty(defaultRegion))
                {
                    defaultRegion = GetRegions().FirstOrDefault(x => x.IsDefault)?.RegionCode;
                }
                if (!string.IsNullOrEmpty(defaultRegion) && !StringComparer.OrdinalIgnoreCase.Equals(defaultRegion, result.FallbackRegionCode))
                {
                    Logger.Log($"[DataPrivacyManager.GetUserRegionFromCloud] Update'{user}' fallback region '{result.FallbackRegionCode}' to '{defaultRegion}'");
                    // Passing true makes a failed update log and return false, so the region is
                    // still returned with its old fallback.
                    var updated = UpdateUserFallbackRegion(user, defaultRegion, accessToken, true);
                    if (updated)
                    {
                        result.FallbackRegionCode = defaultRegion;
                    }
                }
            }
            return result;
        }

        private DataPrivacyRegionForScout[] LoadRegionsCacheNothrow()
        {
            if (_regionsCacheFile == null)
            {
                return null;
            }
            var regions = Utils.Utils.LoadFromFile<DataPrivacyRegionForScout[]>(_regionsCacheFile, true);
            Logger.LogVerbose($"[DataPrivacyManager.LoadRegionsCacheNothrow] {regions?.Length} entries loaded.");
            return regions;
        }

        private void SaveRegionsCacheNoThrow(DataPrivacyRegionForScout[] regions)
        {
            if (_regionsCacheFile == null) return;
            Logger.LogVerbose($"[DataPrivacyManager.SaveRegionsCacheNoThrow] Save {regions.Length} entries.");
            Utils.Utils.SaveToFile(_regionsCacheFile, regions, true);
        }

        /// <summary>
        /// Keys are lowercased into a case-insensitive map so they line up with CacheKeyFor; keys
        /// differing only in case collapse to one entry, the later one in enumeration order
        /// winning. A null load result gives an empty map.
        /// </summary>
        private IDictionary<string, CacheableUserRegion> LoadUserRegionCacheNothrow()
        {
            if (_userRegionCacheFile == null)
            {
                return new Dictionary<string, CacheableUserRegion>();
            }

            var map = Utils.Utils.LoadFromFile<Dictionary<string, CacheableUserRegion>>(_userRegionCacheFile, true);
            if (map == null)
            {
                map = new Dictionary<string, CacheableUserRegion>();
            }
            var fixedCaseForKey = new Dictionary<string, CacheableUserRegion>(StringComparer.OrdinalIgnoreCase);
            foreach(var p in map)
            {
                fixedCaseForKey[p.Key.ToLowerInvariant()] = p.Value;
            }
            
            Logger.LogVerbose($"[DataPrivacyManager.LoadUserRegionCacheNothrow] {fixedCaseForKey.Count} entries loaded.");
            return fixedCaseForKey; 
        }

        private void SaveUserRegionCacheNothrow(IDictionary<string, CacheableUserRegion> userRegionCache)
        {
            if (_userRegionCacheFile == null) return;
            Logger.LogVerbose($"[DataPrivacyManager.SaveUserRegionCacheNothrow] Save {userRegionCache.Count} entries.");
            Utils.Utils.SaveToFile(_userRegionCacheFile, userRegionCache, true);
        }

        /// <summary>
        /// Each cloud fetch of the region list is mirrored to the regions file so the next start
        /// can load it before reaching the cloud.
        /// </summary>
        private DataPrivacyRegionForScout[] GetDataPrivacyRegions()
        {
            var regions = _cloudApiGateway.GetDataPrivacyRegions();
            SaveRegionsCacheNoThrow(regions);
            return regions;
        }

        /// <summary>
        /// Sends a region whose only set member is FallbackRegionCode. With dontThrow false the
        /// exception filter does not match and failures propagate; with true they are logged and
        /// false is returned.
        /// </summary>
        private bool UpdateUserFallbackRegion(IUser user, string fallbackRegion, string userAccessToken, bool dontThrow = false)
        {
            try
            {
                var userRegion = new UserDataPrivacyRegion
                {
                    FallbackRegionCode = fallbackRegion
                };
                _cloudApiGateway.SetUserDataPrivacyRegion(user, userRegion, userAccessToken);
                return true;
            }
            catch (Exception e) when (dontThrow)
            {
                Logger.LogError(e, "[DataPrivacyManager.UpdateUserFallbackRegion]");
            }
            return false;
        }

        private static string CacheKeyFor(IUser user)
        {
            return $"{user.Name}@{user.NormalizedDomain ?? user.Domain}".ToLowerInvariant();
        }

        /// <summary>
        /// Adds a CacheDirty flag to a cached region; From copies only the two codes, so each new
        /// instance starts clean.
        /// </summary>
        [DataContract]
        private class CacheableUserRegion : UserDataPrivacyRegion
        {
            public static CacheableUserRegion From(UserDataPrivacyRegion region)
            {
                return new CacheableUserRegion
                {
                    RegionCode = region.RegionCode,
                    FallbackRegionCode = region.FallbackRegionCode
                };
            }

            public bool CacheDirty { get; set; }
        }
    }
}
