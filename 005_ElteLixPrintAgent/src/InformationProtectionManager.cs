/*
 * Decides which personal-data fields to protect for a print user. ResolveInformationProtection
 * tries these sources in order: the secure print service's per-user settings, registering the user
 * and retrying once when needed; the deployment's default region; the first region marked default;
 * and last, the protection held in local settings. GetRegionsInfo supplies region lists and keeps
 * them in a per-instance memory cache. The shared Instance reads from that cache, while other
 * instances by default ask the service each time. FromDataProtectionSettings turns every server
 * answer into the same fixed field list.
 */
using System;
using System.Linq;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using System.Threading;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public class InformationProtectionManager : IInformationProtectionManager
    {
        private readonly ISettingsManager _settingsManager;
        private readonly ISecurePrintServiceClient _securePrintServiceClient;
        private readonly Func<bool> _isPrintServer;
        /// <summary>
        /// When false, GetRegionsInfo skips reading the cache but still stores each fetched
        /// response in it.
        /// </summary>
        private readonly bool _allowCachedResult;
        private readonly MemCache _memCache = new MemCache();

        /// <summary>
        /// The shared instance reads the print-server flag from LocalConfig on every call, not once
        /// at startup, and reuses cached region lists.
        /// </summary>
        public static InformationProtectionManager Instance { get; } = new InformationProtectionManager(
            SettingsManager.Instance, 
            SecurePrintServiceClient.Instance,
            () => LocalConfig.Current.IsPrintServer,
            allowCachedResult: true);

        public InformationProtectionManager(
            ISettingsManager settingsManager, 
            ISecurePrintServiceClient securePrintServiceClient,
            Func<bool> isPrintServer = null,
            bool allowCachedResult = false)
        {
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _securePrintServiceClient = securePrintServiceClient ?? throw new ArgumentNullException(nameof(securePrintServiceClient));
            // With no delegate, the host is treated as not a print server, so the per-user lookup
            // runs.
            _isPrintServer = isPrintServer ?? (() => false);
            _allowCachedResult = allowCachedResult;
        }

        public InformationProtection GetInformationProtection(string regionCode)
        {
            if (string.IsNullOrEmpty(regionCode))
            {
                return null;
            }

            var regions = GetRegionsInfo(_allowCachedResult)?.Regions;
            if (regions == null)
            {
                return null;
            }

            // Region codes match case-insensitively, and the first match wins. With no match,
            // region stays null, so after the warning the method returns null.
            DataPrivacyRegionForScout region = regions.FirstOrDefault(x => StringComparer.OrdinalIgnoreCase.Equals(x.RegionCode, regionCode));
            if (region == null)
            {
                Logger.LogWarning($"[{nameof(InformationProtectionManager)}.{nameof(GetInformationProtection)}] RegionCode '{regionCode}' has no match in a total of {regions.Length} regions");
            }

            // Also null when the matched region has no data protection settings.
            return FromDataProtectionSettings(region?.DataProtection);
        }

        public InformationProtection ResolveInformationProtection(User user, bool mayTriggerUserLogin)
        {
            // user must not be null, because its Name is read here before any check.
            Logger.Log($"[{nameof(InformationProtectionManager)}.{nameof(ResolveInformationProtection)}] Getting information protection for '{user.Name}@{user.Domain}'");
            
            InformationProtection informationProtection = null;

            // On a print server, per-user lookup and registration are skipped, so only the region
            // and settings fallbacks decide.
            if (!_isPrintServer())
            {
                informationProtection = GetInformationProtectionForUser(user);
                if (informationProtection == null && mayTriggerUserLogin)
                {
                    Logger.Log($"[{nameof(InformationProtectionManager)}.{nameof(ResolveInformationProtection)}] No information protection returned for user. Trigger user registration");

                    // A failed registration is swallowed and returns null. Like any answer other
                    // than "ActiveDirectory", that skips the retry and moves on to the fallbacks.
                    var authenticationType = RegisterUser(user, true);

                    if (authenticationType == "ActiveDirectory")
                    {
                        Logger.Log($"[{nameof(InformationProtectionManager)}.{nameof(ResolveInformationProtection)}] ActiveDirectory AuthenticationType detected. Try {nameof(GetInformationProtectionForUser)} again after 5 seconds.");
                        // Blocks the calling thread for five seconds before the single retry.
                        // Nothing more is tried if the retry also returns null.
                        Thread.Sleep(5000);
                        informationProtection = GetInformationProtectionForUser(user);
                    }
                }
            }

            if (informationProtection == null)
            {
                Logger.Log($"[{nameof(InformationProtectionManager)}.{nameof(ResolveInformationProtection)}] No information protection returned for user. Fallback to settings default protection.");
                informationProtection = GetInformationProtectionFallback();
            }

            if (informationProtection == null)
            {
                Logger.Log($"[{nameof(InformationProtectionManager)}.{nameof(ResolveInformationProtection)}] No default protection returned. Fallback legacy protection.");
                // Last resort. This value can itself be null, and then the method returns null.
                informationProtection = _settingsManager.Settings.InformationProtection;
            }

            return informationProtection;
        }

        public InformationProtection GetInformationProtectionForUser(User user)
        {
            try
            {
                // Any exception from the service is logged and becomes null, so callers cannot
                // tell a failed call from a user with no settings.
                var dataProtectionSettings = _securePrintServiceClient.GetUserDataProtectionSettings(user);
                if (dataProtectionSettings == null)
                {
                    Logger.Log($"[{nameof(InformationProtectionManager)}.{nameof(GetInformationProtectionForUser)}] No result returned for '{user.Name}@{user.Domain}'");
                    return null;
                }

                return FromDataProtectionSettings(dataProtectionSettings);
            }
            catch (Exception exception)
            {
                Logger.LogError($"[{nameof(InformationProtectionManager)}.{nameof(GetInformationProtectionForUser)}] Exception: " + exception.Message);
                return null;
            }
        }

        public InformationProtection GetInformationProtectionFallback()
        {
            var regionsResult = GetRegionsInfo(_allowCachedResult);
            if (regionsResult == null)
            {
                return null;
            }

            // GetInformationProtection fetches the region list again, which the shared instance
            // serves from cache. A null or empty DeploymentDefaultRegion, or a code absent from
            // the list, gives null here. For example, a deployment region "EU" missing from the
            // list logs a warning and falls through to the IsDefault region.
            var result = GetInformationProtection(regionsResult.DeploymentDefaultRegion);
            if (result == null)
            {
                Logger.LogVerbose($"[{nameof(InformationProtectionManager)}.{nameof(GetInformationProtectionFallback)}] Deployment Region not set. Fallback to customer default.");
                // Takes the first region with IsDefault set. If there is none, or that region has
                // no data protection settings, the result stays null.
                var region = regionsResult.Regions?.FirstOrDefault(x => x.IsDefault);
                result = FromDataProtectionSettings(region?.DataProtection);
            }

            return result;
        }

        private string RegisterUser(User user, bool dontThrow)
        {
            try
            {
                // Returns the service's authentication type string, which
                // ResolveInformationProtection compares against "ActiveDirectory".
                return _securePrintServiceClient.RegisterUser(user);
            }
            catch (Exception exception)
            {
                if (dontThrow)
                {
                    Logger.LogWarning($"[{nameof(InformationProtectionManager)}.{nameof(RegisterUser)}] Exception: " + exception.Message);
                    return null;
                }

                throw;
            }
        }

        private GetDataPrivacyRegionsResponse GetRegionsInfo(bool allowCachedResult)
        {
            const string cacheKey = "data-privacy-regions-response";

            // A cache miss and disabled caching both lead to a service call.
            var regionsResult = allowCachedResult ? _memCache.Get<GetDataPrivacyRegionsResponse>(cacheKey) : null;
            if (regionsResult == null)
            {
                try
                {
                    // If the call throws, nothing is cached and the method returns null, so the
                    // next call tries the service again.
                    regionsResult = _securePrintServiceClient.GetDataPrivacyRegions(refresh: false);
                    _memCache.Add(cacheKey, regionsResult, MemCache.PolicyOneHour);
                }
                catch (Exception exception)
                {
                    Logger.LogError($"[{nameof(InformationProtectionManager)}.GetAllRegions] Exception: " + exception.Message);
                }
            }

            return regionsResult;
        }

        private static InformationProtection FromDataProtectionSettings(DataProtectionSettings dataProtectionSettings)
        {
            // Null maps to null rather than to an empty field list, so callers can pass
            // region?.DataProtection straight through.
            if (dataProtectionSettings == null)
            {
                return null;
            }

            InformationProtection informationProtection = new InformationProtection();

            // Fourteen entries in a fixed order. All five location levels take ProtectLocation, so
            // protection cannot differ between region, site, building, floor and area. Each Field
            // string names the item it governs, so changing a string changes what that entry
            // applies to.
            informationProtection.Fields = new[]
            {
                new ProtectionField { Field = "User.Name", Type = dataProtectionSettings.ProtectUserName },
                new ProtectionField { Field = "User.Domain", Type = dataProtectionSettings.ProtectDomain },
                new ProtectionField { Field = "User.Department", Type = dataProtectionSettings.ProtectDepartment },
                new ProtectionField { Field = "User.FullName", Type = dataProtectionSettings.ProtectFullName },
                new ProtectionField { Field = "User.Manager", Type = dataProtectionSettings.ProtectManager },
                new ProtectionField { Field = "User.Position", Type = dataProtectionSettings.ProtectPosition },
                new ProtectionField { Field = "User.Email", Type = dataProtectionSettings.ProtectEmail },
                new ProtectionField { Field = "User.PhoneNumber", Type = dataProtectionSettings.ProtectPhoneNumber },
                new ProtectionField { Field = "User.Location.Region", Type = dataProtectionSettings.ProtectLocation },
                new ProtectionField { Field = "User.Location.Site", Type = dataProtectionSettings.ProtectLocation },
                new ProtectionField { Field = "User.Location.Building", Type = dataProtectionSettings.ProtectLocation },
                new ProtectionField { Field = "User.Location.Floor", Type = dataProtectionSettings.ProtectLocation },
                new ProtectionField { Field = "User.Location.Area", Type = dataProtectionSettings.ProtectLocation },
                new ProtectionField { Field = "DocumentName", Type = dataProtectionSettings.ProtectDocumentName },
            };

            return informationProtection;
        }
    }
}
