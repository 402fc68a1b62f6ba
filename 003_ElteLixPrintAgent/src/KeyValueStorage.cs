/*
 * Keeps two string stores, a main one and a volatile one, each backed by a property list file
 * under the install path and loaded into a mutable dictionary. Reads pick the dictionary by
 * StorageType. Every write updates the dictionary and rewrites its whole file atomically under a
 * lock on that dictionary. A missing file starts as an empty store.
 */
using System;
using Foundation;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    class KeyValueStorage: IKeyValueStorage
    {
        #region Private Fields
        public static readonly string BaseInstallPath = MacBranding.BaseInstallPath;
        public static readonly string ApplicationDataPath = BaseInstallPath + "/PrintScout/AppData";
        public static readonly string MainSettingsFile = BaseInstallPath + "/PrintScout.plist";
        public static readonly string VolatileSettingsFile = BaseInstallPath + "/PrintScout.Volatile.plist";

        /// <summary>
        /// Declared after the path fields because static fields initialize in textual order, so the
        /// paths are set when this constructor loads the files.
        /// </summary>
        public static readonly KeyValueStorage Instance = new KeyValueStorage();

        NSMutableDictionary mainSettings;
        NSMutableDictionary volatileSettings;
        #endregion

        #region Public Methods
        public KeyValueStorage()
        {
            mainSettings = Load(MainSettingsFile);
            volatileSettings = Load(VolatileSettingsFile);
        }

        public void Reload()
        {
            Log.ReportInfo("[KeyValueStore.Reload]");
            mainSettings = Load(MainSettingsFile);
            volatileSettings = Load(VolatileSettingsFile);
        }

        #region ReadXXX public methods

        public string ReadString(StorageType storageType, string key, bool throwOnError = false)
        {
            // Any StorageType other than Volatile reads from the main store.
            var storage = (storageType == StorageType.Volatile ? volatileSettings : mainSettings);
            lock (storage)
            {
                return ReadString(storage, key, throwOnError);
            }
        }

        /// <summary>
        /// Reads only the main store; a missing key or any other exception returns defaultValue
        /// instead of null.
        /// </summary>
        public string ReadString(string key, string defaultValue)
        {
            try
            {
                return ReadString(StorageType.SettingsStore, key, throwOnError: true);
            }
            catch
            {
                return defaultValue;
            }
        }
        #endregion


        #region WriteXXX public methods

        public void WriteString(StorageType storageType, string key, string value)
        {
            // A null value is stored as an empty string, so null is never written to the file.
            value = value ?? "";
            if (storageType == StorageType.Volatile)
            {
                lock (volatileSettings)
                {
                    volatileSettings.Add((NSString)key, (NSString)value);
                    // Each change rewrites the full file so it matches memory. Only main-store
                    // writes are logged.
                    volatileSettings.WriteToFile(VolatileSettingsFile, atomically: true);
                }
            }
            else
            {
                lock (mainSettings)
                {
                    mainSettings.Add((NSString)key, (NSString)value);
                    mainSettings.WriteToFile(MainSettingsFile, atomically: true);
                }
                Log.ReportInfo("[KeyValueStore.WriteString] {0} settings '{1}' saved", storageType, key);
            }
        }

        #endregion

        #endregion

        #region Private Methods
        static NSMutableDictionary Load(string settingFilename)
        {
            // FromFile yields null for a missing or unreadable file, which gives an empty store;
            // otherwise a mutable copy of the loaded dictionary is used.
            var settings = NSDictionary.FromFile(settingFilename);
            if (settings == null)
            {
                return new NSMutableDictionary();
            }
            return (NSMutableDictionary)settings.MutableCopy();
        }
        static string ReadString(NSMutableDictionary settings, string key, bool throwOnError)
        {
            var value = settings.ObjectForKey((NSString)key);
            if (value is NSString)
            {
                return (string)(value as NSString);
            }

            // A stored string always wins; these two keys fall back to the computed install paths
            // only when they are absent or not a string.
            if (key == "ApplicationDataPath")
            {
                return ApplicationDataPath;
            }
            if (key == "BaseInstallPath")
            {
                return BaseInstallPath;
            }
            if (throwOnError)
            {
                throw new IndexOutOfRangeException("string entry not found in the store");
            }
            Log.ReportWarning("[KeyValueStore.ReadString] string entry '{0}' not found. Return null", key);

            return null;
        }
        #endregion
    }
}
