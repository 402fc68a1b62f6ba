/*
 * Holds the agent's current settings as one immutable snapshot and replaces that snapshot whenever
 * the server reports a newer one. Callers reach it through the singleton Instance. A refresh runs
 * SettingCache.GetLatest, which sends a conditional request or falls back to the on-disk copy. The
 * result is post-processed with local override files and turned into XML documents built from
 * embedded templates. A newly installed snapshot first triggers the registered one-off actions and
 * then raises SettingsChanged. Access to the snapshot and the invalidation flag is serialised by
 * locking on the instance, while overlapping refreshes are turned away by an Interlocked flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using ElteLix.PrintAgent.Communication;
using static ElteLix.PrintAgent.Communication.Channels;
using ElteLix.SecurePullPrint.Service.Communication;
using ElteLix.PrintAgent.Contracts;
using AgentSettings = ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public sealed class SettingsManager : ISettingsManager
    {
        /// <summary>
        /// The numeric values, not the names, select a section in GetSettings. PrinterSettings and
        /// CatalogSettings share values with PrintTrackerSettings and BaseSettings, so they return
        /// exactly the same strings.
        /// </summary>
        public enum SettingType
        {
            BaseSettings = 1,
            PrintTrackerSettings = 2,
            NormalizerSettings = 3,
            PolicySettings = 10,
            // The sections JobSender writes to settings.xml
            PrinterSettings = PrintTrackerSettings,
            CatalogSettings = BaseSettings,
            InformationProtection = 20,
        }

        public event EventHandler SettingsChanged;

        /// <summary>
        /// Every call goes through GetSettingCache, so the first request, or the first one after
        /// InvalidateSettingsCache, can block on a network refresh. It throws when no snapshot can
        /// be obtained.
        /// </summary>
        public string GetSettings(SettingType settingType)
        {
            SettingCache cache = GetSettingCache();

            switch (settingType)
            {
                case SettingType.BaseSettings: return cache.BaseSettings;
                case SettingType.PrintTrackerSettings: return cache.PrintTrackerSettings;
                case SettingType.NormalizerSettings: return cache.NormalizerSettings;
                case SettingType.PolicySettings: return cache.PolicySettings;
                // This section is generated from the beacon settings on each call instead of being
                // cached. Each protection field becomes a Field element with Name and Type
                // attributes; a missing list gives an empty InformationProtection element, and a
                // null field name becomes an empty Name.
                case SettingType.InformationProtection: return new XElement("InformationProtection", (cache.SettingsFromBeacon.InformationProtection?.Fields ?? new AgentSettings.ProtectionField[0]).Select(f => new XElement("Field", new XAttribute("Name", f.Field ?? ""), new XAttribute("Type", f.Type)))).ToString();
                default: throw new InvalidOperationException("Unknown Setting type:" + settingType.ToString());
            }
        }

        /// <summary>
        /// It can be called from the thread pool, from GetSettingCache under the instance lock, or
        /// directly. The flag lets only one caller do the work; any concurrent caller returns at
        /// once without waiting, and the snapshot may then still be null.
        /// </summary>
        public void RefreshSettings()
        {
            if (Interlocked.CompareExchange(ref refreshInProgress, 1, 0) != 0)
            {
                Logger.Log("[SettingsManager.RefreshSettings] Refresh in progress, skip current call.");
                return;
            }

            try
            {
                Logger.Log("[SettingsManager.RefreshSettings] Checking and downloading settings...");
                // GetLatest returns the very same instance when nothing changed or the fetch
                // failed with a snapshot already present. A reference comparison is therefore
                // enough to tell whether a new snapshot arrived.
                SettingCache newCache = SettingCache.GetLatest(cache);
                if (!object.ReferenceEquals(newCache, cache))
                {
                    cache = newCache;
                    // Actions run before listeners are notified, so a one-off RemoteLogTransfer
                    // request is already cleared from the snapshot by the time handlers read it.
                    TakeActionsOnNewSettings();
                    NotifySettingChanged();
                }
            }
            catch (Exception e)
            {
                // Failures are only logged. With no snapshot yet, the cache stays null, and
                // GetSettingCache then throws to its caller.
                Logger.LogWarning("[SettingsManager.RefreshSettings] Exception occurred. settings available:{0}, error:{1}", SettingsLoaded, e.Message);
            }
            finally
            {
                // This is reset in finally so that a throwing refresh never leaves all later
                // refreshes permanently skipped.
                refreshInProgress = 0;
            }
        }

        /// <summary>
        /// Force invalidating the cache and re-fetch the latest settings upon next request for settings.
        /// </summary>
        public void InvalidateSettingsCache()
        {
            lock(this)
            {
                // Only the flag is set here; the actual fetch happens lazily inside the next
                // GetSettingCache call.
                cacheInvalidated = true;
            }
            Logger.Log("[SettingsManager.InvalidateSettingsCache] Cache marked as dirty.");
        }

        /// <summary>
        /// A server timestamp is compared with the snapshot's LastModifiedTimeUtc. For example, a
        /// snapshot from 10:00 and a server stamp of 10:05 start a refresh, while 10:00 or a null
        /// stamp do nothing once a snapshot exists.
        /// </summary>
        public void RefreshSettingsIfNeeded(DateTime? timeStampFromServer, bool synchronous = false)
        {
            // The field is read once into a local so that both conditions test the same snapshot
            // even if another thread swaps it meanwhile.
            SettingCache cacheRef = this.cache;

            if (cacheRef == null
                || (timeStampFromServer != null
                    && timeStampFromServer > cacheRef.LastModifiedTimeUtc
                )
               )
            {
                Logger.Log("[SettingsManager.RefreshSettingsIfNeeded] New settings ({0}) available. Refreshing settings...", timeStampFromServer);

                WaitCallback work = (a) =>
                    {
                        try
                        {
                            RefreshSettings();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("[SettingsManager.RefreshSettingsIfNeeded] Failed to refresh the settings: {0}", ex.Message);
                            // ignore the exception for now
                        }
                    };

                // The synchronous path runs on the caller's thread and returns only after the
                // refresh has finished or been skipped. Otherwise the call returns immediately and
                // the work runs on the thread pool.
                if (synchronous)
                {
                    work(null);
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(work);
                }
            }
        }
        /// <summary>
        /// Actions are looked up by name in TakeActionsOnNewSettings, currently under "Uninstall"
        /// and "RemoteLogTransfer". Registering a second action with the same name replaces the
        /// first one.
        /// </summary>
        public void RegisterAction(IAction action)
        {
            if (action == null) throw new ArgumentNullException("action");

            if (action.Name == null)
            {
                throw new ArgumentException("action has no name");
            }

            registeredActions[action.Name] = action;
        }

        /// <summary>
        /// The file is read and post-processed outside the lock. The result is installed only when
        /// no snapshot exists yet, so a network result that is already loaded is never overwritten
        /// by older disk data. No actions or change events are raised on this path.
        /// </summary>
        public bool InitFromLocalCache()
        {
            SettingCache cache = SettingCache.LoadFromCacheFile();
            if (cache == null)
            {
                return false;
            }

            lock (this)
            {
                if (this.cache != null)
                {
                    Logger.Log("[SettingManager.InitFromLocalCache] Can only apply local cache when no settings are already loaded.");
                    return false;
                }

                this.cache = cache;
                Logger.Log("[SettingManager.InitFromLocalCache] Settings loaded. LastModifiedUtc:{0}", cache.LastModifiedTimeUtc);
            }

            // When the method reaches this point the snapshot was just set, so this returns true.
            return this.SettingsLoaded;
        }
        
        /// <summary>
        /// The lock is held across RefreshSettings, so concurrent readers wait for a first-time or
        /// invalidated fetch instead of each starting their own.
        /// </summary>
        private SettingCache GetSettingCache()
        {
            lock (this)
            {
                if (cache == null || cacheInvalidated)
                {
                    // The flag is cleared before the refresh. A failed refresh therefore does not
                    // make every later read retry; the old snapshot is served until the next
                    // invalidation.
                    cacheInvalidated = false;
                    RefreshSettings();
                }

                if (cache == null)
                {
                    throw new ApplicationException("Settings not yet retrieved.");
                }
                
                return cache;
            }
        }

        /// <summary>
        /// The event is copied by the null check only. A handler that throws is logged, but the
        /// remaining handlers of the multicast delegate are not invoked.
        /// </summary>
        private void NotifySettingChanged()
        {
            if (SettingsChanged != null)
            {
                try
                {
                    SettingsChanged(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Logger.LogError("[SettingsManager.NotifySettingChanged] Exception when firing SettingsChanged event {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// This runs on each newly installed snapshot. If no action is registered under the
        /// expected name, the request is silently ignored.
        /// </summary>
        private void TakeActionsOnNewSettings()
        {
            if (cache == null)
                return;

            if (cache.SettingsFromBeacon.DesiredAgentState == AgentSettings.DesiredAgentState.Uninstalled)
            {
                if (registeredActions.TryGetValue("Uninstall", out var uninstallAction))
                    uninstallAction.Execute(null);
            }
            if (cache.SettingsFromBeacon.RemoteLogTransfer != null)
            {
                if (registeredActions.TryGetValue("RemoteLogTransfer", out var remoteLogTransferAction))
                {
                    // This property is one-off request. It should be cleared upon taking the action and not persisted.
                    var taskInfo = cache.SettingsFromBeacon.RemoteLogTransfer;
                    // The request is cleared before Execute runs, so a throwing action is not
                    // retried when the same snapshot is later processed. If no action is
                    // registered, the request stays in place.
                    cache.SettingsFromBeacon.RemoteLogTransfer = null;

                    remoteLogTransferAction.Execute(taskInfo);
                }
            }
        }

        /// <summary>
        /// This is the only instance, since the constructor is private.
        /// </summary>
        public static SettingsManager Instance { get; } = new SettingsManager();

        /// <summary>
        /// Any failure to obtain a snapshot, including the "not yet retrieved" case, is turned into
        /// the built-in defaults. Callers of this property therefore never see an exception.
        /// </summary>
        public AgentSettings.Settings Settings
        {
            get
            {
                try
                {
                    SettingCache cache = GetSettingCache();
                    return cache.SettingsFromBeacon;
                }
                catch
                {
                    return DefaultSettings;
                }
            }
        }

        /// <summary>
        /// The lock is reentrant, which lets SettingsUpdatedTime call this while it already holds
        /// the same lock.
        /// </summary>
        public bool SettingsLoaded { get { lock(this) return cache != null; } }

        public DateTime? SettingsUpdatedTime
        {
            get
            {
                lock(this)
                {
                    return SettingsLoaded ? cache.LastModifiedTimeUtc : (DateTime?)null;
                }
            }
        }
        /// <summary>
        /// A fresh object is built on every access, so callers may modify it freely.
        /// DateTime.MinValue marks it as older than any settings the server sends.
        /// </summary>
        public AgentSettings.Settings DefaultSettings
        {
            get
            {
                return new AgentSettings.Settings
                {
                    DateSettingsUpdated = DateTime.MinValue,
                    ApplicationTracking = null,
                    NormalizationRules = null,
                    SNMP = new AgentSettings.Snmp
                    {
                        Enabled = true,
                        Port = 161,
                        Communities = new string[] { "public" },
                        Retries = 3,
                        TimeoutInMilliseconds = 2000,
                    },
                    JobTracking = new AgentSettings.JobTracking
                    {
                        IncludeDiagnosticDetail = false,
                        PageCounting = new AgentSettings.PageCounting
                        {
                            PageCountSourceGlobal = AgentSettings.PageCountSourceGlobal.UseHeuristics,
                        },
                        UserLookup = true,
                    },
                    DeviceMonitoring = new AgentSettings.DeviceMonitoring
                    {
                        Mode = "Passive"
                    },
                    RemoteDiagnosticsControl = null
                };
            }
        }

        private SettingsManager()
        {
        }

        /// <summary>
        /// Each snapshot is immutable apart from the RemoteLogTransfer property of
        /// SettingsFromBeacon. The three template-based XML strings are built once in the
        /// constructor.
        /// </summary>
        private class SettingCache
        {
            /// <summary>
            /// The result is either a new snapshot, the existingCache instance unchanged (when
            /// nothing was modified or the fetch failed), or an exception when there is nothing to
            /// fall back on.
            /// </summary>
            internal static SettingCache GetLatest(SettingCache existingCache)
            {
                using (var ops = new ChannelOperationContext())
                {
                    if (existingCache != null)
                    {
                        // A conditional request lets the server answer NotModified when its
                        // settings are not newer than the snapshot's timestamp.
                        ops.IfModifiedSince = existingCache.LastModifiedTimeUtc; // send our current settings accepted timestamp as HTTP header for 'conditional get'
                    }

                    try
                    {
                        AgentSettings.Settings settingsFromBeacon = null;
                        bool beaconServerless = LocalConfig.Current.IsBlueprintServerlessOperatingMode();
                        // In the non-serverless blueprint mode the server is never contacted. A
                        // fixed skeleton settings object is returned without post-processing and
                        // without being saved to disk.
                        if (LocalConfig.Current.IsBlueprintOperatingMode() && !beaconServerless)
                        {
                            settingsFromBeacon = new AgentSettings.Settings
                            {
                                SchemaVersion = "1.0",
                                ApplicationTracking = new AgentSettings.ApplicationTracking(),
                                JobTracking = new AgentSettings.JobTracking(),
                                NormalizationRules = "",
                                SNMP = new AgentSettings.Snmp(),
                                DeviceMonitoring = new AgentSettings.DeviceMonitoring(),
                            };

                            return new SettingCache(settingsFromBeacon);
                        }

                        // Get the protocol version of the beacon server to align with the expected communications.
                        ops.AfterReceivingResponse += (response) => {
                            string serverProtocolVersion = response.Headers["X-EVRITRO-PREFERRED-PROTOCOL-VERSION"];
                            if (!string.IsNullOrEmpty(serverProtocolVersion) && Int32.TryParse(serverProtocolVersion, out var protocolVersion))
                            {
                                if (protocolVersion != (int)LocalConfig.Current.ServerProtocolVersion)
                                {
                                    var maxVersion = Enum.GetValues(typeof(CommunicationProtocolVersion)).Cast<int>().Max();
                                    if (protocolVersion <= maxVersion)
                                    {
                                        LocalConfig.Current.ServerProtocolVersion = (CommunicationProtocolVersion)protocolVersion;
                                        Logger.Log("[SettingCache.GetLatest] Updating ServerProtocolVersion to {0}", LocalConfig.Current.ServerProtocolVersion);
                                        LocalConfig.Current.UpdateServerProtocolVersion();
                                    }
                                }
                            }
                        };

                        // try to fetch settings from the server
                        try
                        {
                            // A successful fetch is written to disk before post-processing. The
                            // cache file therefore holds the server values without the local
                            // overrides.
                            settingsFromBeacon = BeaconService.GetSettings();
                            Logger.Log("[SettingCache.GetLatest] Successfully got settings from the server.");

                            // cache a copy of the settings file in disk for future use
                            SaveSettingsToFileNoThrow(settingsFromBeacon);
                        }
                        catch
                        {
                            // If there is no internet, fetch from the last cache file.
                            // This might happen during a machine reboot with no internet
                            if (existingCache == null)
                            {
                                Logger.Log("[SettingCache.GetLatest] Failed to get the latest settings, try falling back to 'settings.cache' file ...");

                                // load the settings from file
                                settingsFromBeacon = LoadSettingsFromFileNoThrow();
                            }
                            if (settingsFromBeacon == null)
                            {
                                throw;
                            }
                        }

                        // This runs for both network and file results, so local overrides and
                        // precompiled mappings are in place before the snapshot is built.
                        PostProcessSettings(settingsFromBeacon);

                        MemCache.Default.Clear(); // clear host cached in DataOutputManager

                        // The constructor can throw, for example when a template element is
                        // missing. The outer catch then returns existingCache if there is one.
                        return new SettingCache(settingsFromBeacon);
                    }
                    catch (Exception e)
                    {
                        if (existingCache != null)
                        {
                            // A NotModified reply ends up here as an exception. The status code
                            // recorded on ops is what tells it apart from a real network failure,
                            // but both paths keep the same snapshot.
                            if (ops.StatusCode == HttpStatusCode.NotModified)
                            {
                                // this is expected. reuse the last settings
                                Logger.Log("[SettingCache.GetLatest] Server says Not-Modified. Use the last settings.");
                            }
                            else
                            {
                                // network problem
                                Logger.LogError("[SettingCache.GetLatest] Failed getting setting from server({0}). Use the last settings.", e.Message);
                            }
                            return existingCache;
                        }
                        else
                        {
                            // This is only reached on the very first load, when neither the server
                            // nor the disk copy supplied settings.
                            throw;
                        }
                    }
                }
            }

            /// <summary>
            /// Load the settings from local cached file (for use when local beacon is down)
            /// </summary>
            /// <returns>The setttings loaded from file cache or null.</returns>
            internal static SettingCache LoadFromCacheFile()
            {
                AgentSettings.Settings settings = LoadSettingsFromFileNoThrow();
                if (settings == null)
                {
                    return null;
                }

                // The cache file holds the raw server values, so the same post-processing as the
                // network path is applied here.
                PostProcessSettings(settings);

                return new SettingCache(settings);
            }

            /// <summary>
            /// The order matters: overrides must be applied before the mappings are precompiled, so
            /// that overridden mappings are checked too. Dump runs first and therefore logs the
            /// values before any override.
            /// </summary>
            private static void PostProcessSettings(AgentSettings.Settings settings)
            {
                Dump(settings);
                ApplyLocalOverrides(settings);
                PrecompileApplicationMapping(settings);
            }

            /// <summary>
            /// The file is kept in the same folder as the override files read by
            /// ApplyLocalOverrides.
            /// </summary>
            private static string SettingsCacheFilename 
            { 
                get
                {
                    return Path.Combine(LocalConfig.Current.SettingsCachePath, "Settings.cache");
                }
            }

            /// <summary>
            /// Save settings to 'settings.cache' file without throwing any exception
            /// </summary>
            /// <param name="settings"></param>
            private static void SaveSettingsToFileNoThrow(AgentSettings.Settings settings)
            {
                try
                {
                    // The folder may not exist yet on first run, and writing would fail without
                    // it.
                    Utilities.EnsureFolderCreated(LocalConfig.Current.SettingsCachePath);
                    Utilities.JsonWriteToFile<AgentSettings.Settings>(SettingsCacheFilename, settings, true);
                }
                catch (Exception ex)
                {
                    // The settings will be cached the next time we successfully get a latest copy from beacon server.
                    // ignore any error
                    Logger.LogWarning("[SettingCache.SaveSettingsToFileNoThrow] Exception: {0}", ex.Message);
                }
            }

            /// <summary>
            /// Load the settings from 'settings.cache' file without throwing any exception.
            /// </summary>
            /// <returns>The setttings loaded from file cache or null.</returns>
            static AgentSettings.Settings LoadSettingsFromFileNoThrow()
            {
                try
                {
                    // Any read or parse failure produces null, which the callers treat as having
                    // no cached copy.
                    return Utilities.JsonReadFromFile<AgentSettings.Settings>(SettingsCacheFilename);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("[SettingCache.LoadSettingsFromFileNoThrow] Exception: {0}", ex.Message);
                }

                return null;
            }

            private static void PrecompileApplicationMapping(AgentSettings.Settings settings)
            {
                // Pre-check any syntax error in the regular expressions before they are attempted to be used later.
                try
                {
                    // pre-compile the application mapping
                    int count = settings.ApplicationTracking.DocumentNameMappings.Preprocess();
                    // Errors are logged and not rethrown, so one bad pattern does not stop the new
                    // snapshot from being used.
                    Logger.Log("[SettingCache.PrecompileApplicationMapping] Pre-compiled {0} application mappings.", count);
                }
                catch (Exception ex)
                {
                    Logger.LogError("[SettingCache.PrecompileApplicationMapping] Failed to pre-compile application mappings. {0}", ex.Message);
                }
            }

            /// <summary>
            /// This modifies settings in place. Any exception while reading either override file
            /// skips every override step, including the registry-based scheduling flags further
            /// down.
            /// </summary>
            private static void ApplyLocalOverrides(AgentSettings.Settings settings)
            {
                // check for local overrides
                AgentSettings.Settings overrides = null;
                string normalizerRules = null;
                try
                {
                    string overridesPath = Path.Combine(LocalConfig.Current.SettingsCachePath, "SettingsOverrides.txt");
                    string normalizerOverridePath = Path.Combine(LocalConfig.Current.SettingsCachePath, "NormalizerSettings.xml");

                    // If overrides are found, use them instead (for testing)
                    if (File.Exists(overridesPath))
                    {
                        overrides = Utilities.JsonDeserialize<AgentSettings.Settings>(File.ReadAllText(overridesPath));
                    }
                    // If normalizer rule overrides are found, use them
                    if (File.Exists(normalizerOverridePath))
                    {
                        normalizerRules = Utilities.StringReadFromFile(normalizerOverridePath, null);
                        try
                        {
                            // The XML is parsed only to check that it is well formed. The raw
                            // text, not the parsed element, is what gets stored.
                            XElement.Load(new StringReader(normalizerRules));
                        }
                        catch
                        {
                            throw new Exception("Normalizer xml is not well-formatted");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("[SettingCache.ApplyLocalOverrides] Exception in loading setting overrides: {0}", ex.Message);
                    return;
                }

                if (overrides != null)
                {
                    // Apply the overrides by mapping through
                    var ignore = new List<string> { "Item", "SchemaVersion", "LastModifiedTimeUtc" };
                    foreach (var prop in typeof(AgentSettings.Settings).GetProperties())
                    {
                        if (ignore.Contains(prop.Name))
                        {
                            continue;
                        }

                        if (prop.CanRead && prop.CanWrite)
                        {
                            object overrideValue = prop.GetValue(overrides, null);
                            // Only non-null values that differ from their type's default are
                            // copied. For example, an override file that sets only SNMP replaces
                            // SNMP and leaves everything else alone; a bool set to false cannot
                            // override a server value of true, because false is the default.
                            if (overrideValue != null
                                && !(prop.PropertyType.IsValueType && overrideValue.Equals(Activator.CreateInstance(prop.PropertyType))))
                            {
                                prop.SetValue(settings, overrideValue, null);
                                Logger.Log("[SettingCache.ApplyLocalOverrides] Local overrides applied to {0}.", prop.Name);
                            }
                        }
                    }
                }

                // This runs after the property copy, so the separate XML file wins over any
                // NormalizationRules value in the JSON override file.
                if (normalizerRules != null)
                {
                    // If normalizer rule overrides are found, use them
                    settings.NormalizationRules = normalizerRules;
                    Logger.Log("[SettingCache.ApplyLocalOverrides] Local NormalizationRules.xml overrides applied.");
                }

                // The local flags can only switch these options on, never off, and they take
                // effect only when the server sent a scheduling section.
                if (settings.ActiveDirectoryScheduling != null)
                {
                    if (LocalConfig.Current.ScheduledExportEnabled)
                    {
                        Logger.Log("[SettingCache.ApplyLocalOverrides] Registry override enabling scheduled export");
                        settings.ActiveDirectoryScheduling.Enabled = true;
                    }
                    if (LocalConfig.Current.MonitorDirectoryEnabled)
                    {
                        Logger.Log("[SettingCache.ApplyLocalOverrides] Registry override enabling auto upload");
                        settings.ActiveDirectoryScheduling.MonitorDirectoryForAutomaticUpload = true;
                    }
                }
            }

            /// <summary>
            /// The three templates are loaded before the mode check. A missing resource therefore
            /// throws even in blueprint modes, where the early return leaves BaseSettings,
            /// PrintTrackerSettings and PolicySettings null.
            /// </summary>
            private SettingCache(AgentSettings.Settings settingsFromBeacon)
            {
                this.SettingsFromBeacon = settingsFromBeacon;

                var defaultBase = LoadFromResource("BaseSettings.xml");
                var defaultPrintTracker = LoadFromResource("PrintTrackerSettings.xml");
                var defaultPolicies = LoadFromResource("PolicySettings.xml");
                if (LocalConfig.Current.IsBlueprintOperatingMode() || LocalConfig.Current.IsBlueprintServerlessOperatingMode())
                {
                    return;
                }

                // The overlays modify the freshly loaded template elements, which are serialised
                // to strings only afterwards.
                OverlayPrintTrackerSettings(defaultPrintTracker);

                OverlayPolicySettings(defaultPolicies);

                this.BaseSettings = defaultBase.ToString();
                this.PrintTrackerSettings = defaultPrintTracker.ToString();
                this.PolicySettings = defaultPolicies.ToString();
            }

            private static void Dump(AgentSettings.Settings settings)
            {
                Logger.Log("[SettingCache.Dump] Settings.JobTracking: {0}", settings.JobTracking);
                Logger.Log("[SettingCache.Dump] Settings.ApplicationTracking: {0}", settings.ApplicationTracking);
                Logger.Log("[SettingCache.Dump] Settings.SNMP: {0}", settings.SNMP);
                Logger.Log("[SettingCache.Dump] Settings.DeviceMonitoring: {0}", settings.DeviceMonitoring);
                Logger.Log("[SettingCache.Dump] Settings.InformationProtection: {0}", settings.InformationProtection);
                Logger.Log("[SettingCache.Dump] Settings.PortCorrectionTool: {0}", settings.PortCorrectionTool);
                // Large text sections are logged only as "(empty)" or "..." instead of their
                // content.
                Logger.Log("[SettingCache.Dump] Settings.HrExportSettings: {0}", String.IsNullOrEmpty(settings.ActiveDirectorySettings) ? "(empty)" : "...");
                Logger.Log("[SettingCache.Dump] Settings.NormalizerRules: {0}", String.IsNullOrEmpty(settings.NormalizationRules) ? "(empty)" : "...");
                Logger.Log("[SettingCache.Dump] Settings.ActiveDirectoryScheduling: {0}", settings.ActiveDirectoryScheduling);
                Logger.Log("[SettingCache.Dump] Settings.DesiredAgentState: {0}", settings.DesiredAgentState);
                Logger.Log("[SettingCache.Dump] Settings.RemoteLogTransfer: {0}", settings.RemoteLogTransfer);
                Logger.Log("[SettingCache.Dump] Settings.RemoteDiagnosticsControl: {0}", settings.RemoteDiagnosticsControl);
                Logger.Log("[SettingCache.Dump] Settings.SecurePullPrint.Enabled: {0}", settings.SecurePullPrint?.Enabled);
                Logger.Log("[SettingCache.Dump] Settings.DirectPrint.Enabled: {0}", settings.DirectPrint?.Enabled);
                Logger.Log("[SettingCache.Dump] Settings.PolicyPrint.Enabled: {0}", settings.PolicyPrint?.Enabled);
            }

            private void OverlayPrintTrackerSettings(XElement printTrackerSettingsXml)
            {
                // New elements reuse the template root's namespace so they match the template
                // elements they replace or join.
                XNamespace ns = printTrackerSettingsXml.Name.Namespace;

                // Replace the default app inclusions/exclusions with the configured values.
                var applicationTracking = this.SettingsFromBeacon.ApplicationTracking;
                if (applicationTracking?.Injection != null)
                {
                    // First throws when the template lacks an AppTracking element. Null exclusion
                    // or inclusion lists give empty elements, because null content is ignored.
                    var existingAppTrackingSection = printTrackerSettingsXml.Elements().First(el => el.Name.LocalName == "AppTracking");
                    var replacementAppTrackingSection = new XElement(ns + "AppTracking",
                        new XElement(ns + "Enabled", applicationTracking.Injection.Enabled),
                        new XElement(ns + "Exclusions",
                            applicationTracking.Injection.Exclusions?.Select(excl => new XElement(ns + "App", new XAttribute("Name", excl)))
                        ),
                        new XElement(ns + "Inclusions",
                            applicationTracking.Injection.Inclusions?.Select(excl => new XElement(ns + "App", new XAttribute("Name", excl)))
                        )
                    );
                    existingAppTrackingSection.ReplaceWith(replacementAppTrackingSection);
                }
                else
                {
                    Logger.LogError("[SettingCache.OverlayPrintTrackerSettings] ApplicationTracking.ApplicationTrackingInjection is missing.");
                }

                // Use the tracking settings from server to overlay the bundled settings template.
                var jobTracking = this.SettingsFromBeacon.JobTracking;
                // The Injection element is appended to Profiler, not replaced. The page-count
                // overlay is applied only when injection settings are present as well.
                if (jobTracking != null && jobTracking.Workstation != null && jobTracking.Workstation.Injection != null)
                {
                    var existingProfiler = printTrackerSettingsXml.Elements().First(el => el.Name.LocalName == "Profiler");
                    var injectionSection = new XElement(ns + "Injection",
                        new XElement(ns + "GlobalOptions", jobTracking.Workstation.Injection.GlobalOptions),
                        new XElement(ns + "HookFlags", jobTracking.Workstation.Injection.HookFlags),
                        new XElement(ns + "HookFlagsIPP", jobTracking.Workstation.Injection.HookFlagsIPP)
                    );
                    existingProfiler.Add(injectionSection);

                    // Use the page counting settings from server to overlay the bundled settings template.
                    if (jobTracking.PageCounting != null)
                    {
                        var existingPageCountSourceOverrides = printTrackerSettingsXml.Elements().First(el => el.Name.LocalName == "ProfilerControlTask").Elements().First(el => el.Name.LocalName == "PageCountSourceOverrides");
                        existingPageCountSourceOverrides.ReplaceWith(
                            new XElement(ns + "PageCountSourceOverrides",
                            //<PageCountSourceGlobal>
                                new XElement(ns + "PageCountSourceGlobal", (int)jobTracking.PageCounting.PageCountSourceGlobal),
                            //<DriverOverrides>
                                new XElement(ns + "DriverOverrides",
                                    new XElement(ns + "Heuristics", jobTracking.PageCounting.DriverOverrides.Heuristics?.Select(driver => new XElement(ns + "HeuristicsDriver", driver))),
                                //</HeuristicsDrivers>
                                    new XElement(ns + "PageCounter", jobTracking.PageCounting.DriverOverrides.PageCounter?.Select(driver => new XElement(ns + "PageCounterDriver", driver))),
                                //</PageCounterDrivers>
                                    new XElement(ns + "Windows", jobTracking.PageCounting.DriverOverrides.Windows?.Select(driver => new XElement(ns + "WindowsDriver", driver)))
                                //</WindowsDrivers>
                                // </DriverOverrides>
                                ))); //</PageCountSourceOverrides>
                    }
                }
            }

            /// <summary>
            /// This can only switch policy printing on. When the server value is false or missing,
            /// the template's own Enabled value is kept.
            /// </summary>
            private void OverlayPolicySettings(XElement policySettingsXml)
            {
                // Enable policy printing of applicable from the server configuration
                if (this.SettingsFromBeacon.PolicyPrint?.Enabled == true)
                {
                    XNamespace ns = policySettingsXml.Name.Namespace;
                    var enabled = policySettingsXml.Element(ns + "General")?.Element(ns + "Enabled");
                    if (enabled == null)
                    {
                        // This exception propagates out of the constructor, and from there to
                        // GetLatest's outer catch.
                        throw new InvalidOperationException("Element 'Enabled' missing in policy xml template");
                    }
                    
                    enabled.Value = "true";
                }
            }

            public AgentSettings.Settings SettingsFromBeacon { get; }

            /// <summary>
            /// This timestamp drives both the If-Modified-Since header and the comparison in
            /// RefreshSettingsIfNeeded.
            /// </summary>
            public DateTime LastModifiedTimeUtc => SettingsFromBeacon.DateSettingsUpdated;

            public string BaseSettings { get; }
            public string PrintTrackerSettings { get; }
            /// <summary>
            /// Unlike the other sections, this is read straight from the beacon settings, including
            /// any local NormalizerSettings.xml override.
            /// </summary>
            public string NormalizerSettings => SettingsFromBeacon.NormalizationRules;
            public string PolicySettings { get; }

            XElement LoadFromResource(string name)
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Resources are matched by a case-insensitive name suffix and the first match is
                // taken. First throws when no resource matches.
                var resource = assembly.GetManifestResourceNames().First(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));

                using (var sr = new StreamReader(assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException("Resource stream missing for '" + name + "'")))
                {
                    return XElement.Load(sr);
                }
            }
        }

        /// <summary>
        /// Access is not locked; the dictionary is read from whatever thread runs a refresh.
        /// </summary>
        private readonly Dictionary<string /*action-name*/, IAction> registeredActions = new Dictionary<string, IAction>();

        /// <summary>
        /// This is 0 when idle and 1 while a refresh runs. It is set only through
        /// Interlocked.CompareExchange and reset in RefreshSettings' finally block.
        /// </summary>
        private int refreshInProgress;
        /// <summary>
        /// It is set and cleared only under the instance lock, and it makes the next
        /// GetSettingCache call refresh.
        /// </summary>
        private bool cacheInvalidated;
        /// <summary>
        /// Null until the first successful load. The whole snapshot is replaced at once, never
        /// modified field by field.
        /// </summary>
        private SettingCache cache = null;
    }
}
