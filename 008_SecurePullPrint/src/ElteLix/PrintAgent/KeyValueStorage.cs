/*
 * Keeps two plist dictionaries in memory, a main (roamed) one and a volatile one, loaded from
 * files under a base install path and reachable through a process-wide instance. Reads look only
 * at the in-memory dictionary. Each write updates that dictionary and at once rewrites its whole
 * file through a temporary file. Missing files are created empty on load, and Reload replaces both
 * dictionaries from disk.
 */
using System;
using System.IO;
using Claunia.PropertyList;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.PrintAgent
{
	public class KeyValueStorage : IKeyValueStorage
	{
		/// <summary>
		/// Mutable so the constructor can redirect it; the three file paths below are recomputed
		/// from it on every access, so changing it moves all of them.
		/// </summary>
		public static string BaseInstallPath = MacBranding.BaseInstallPath;
		public static string ApplicationDataPath => KeyValueStorage.BaseInstallPath + "/PrintScout/AppData";
		public static string MainSettingsFile => KeyValueStorage.BaseInstallPath + "/PrintScout.plist";
		public static string VolatileSettingsFile => KeyValueStorage.BaseInstallPath + "/PrintScout.Volatile.plist";

		/// <summary>
		/// Replaced by the constructor when a base path is passed, so from then on Instance returns
		/// that instance rather than a lazily created default.
		/// </summary>
		private static Lazy<KeyValueStorage> _instanceFactory = new Lazy<KeyValueStorage>(() => new KeyValueStorage());
		public static KeyValueStorage Instance => _instanceFactory.Value;

		private NSDictionary mainSettings;
		private NSDictionary volatileSettings;

		/// <summary>
		/// The override must be applied before the loads below, because Load resolves the file
		/// paths from BaseInstallPath.
		/// </summary>
		public KeyValueStorage(string overrideBasePath = null)
		{
			if (overrideBasePath != null)
			{
				KeyValueStorage.BaseInstallPath = overrideBasePath;
				_instanceFactory = new Lazy<KeyValueStorage>(() => this);
			}

			this.mainSettings = Load(MainSettingsFile);
			this.volatileSettings = Load(VolatileSettingsFile);
		}

		public void Reload()
		{
			Logger.Log("[KeyValueStore.Reload]");
			this.mainSettings = Load(MainSettingsFile);
			this.volatileSettings = Load(VolatileSettingsFile);
		}

		/// <summary>
		/// Any storage type other than Volatile reads the main settings.
		/// </summary>
		public string ReadString(StorageType storageType, string key, bool throwOnError = false)
		{
			var settings = storageType == StorageType.Volatile ? this.volatileSettings : this.mainSettings;
			lock (settings)
			{
				return ReadString(settings, key, throwOnError);
			}
		}

		/// <summary>
		/// Reads main settings only. A missing or non-string entry throws inside and comes back as
		/// defaultValue, while a null key throws ArgumentNullException.
		/// </summary>
		public string ReadString(string key, string defaultValue = null)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}

			try
			{
				return ReadString(StorageType.Roamed, key, true);
			}
			catch
			{
				return defaultValue;
			}
		}

		public void WriteString(StorageType storageType, string key, string value)
		{
			if (value == null)
			{
				value = "";
			}

			// Here any storage type other than Roamed goes to the volatile file, so only Roamed
			// maps to the main file.
			var settings = storageType == StorageType.Roamed ? this.mainSettings : this.volatileSettings;
			var settingsPath = storageType == StorageType.Roamed ? MainSettingsFile : VolatileSettingsFile;
			lock (settings)
			{
				// plist-cil's Add throws on an existing key, so a changed value replaces the old one.
				settings.Remove(key);
				settings[key] = new NSString(value);
				Save(settings, settingsPath);
			}
			if (storageType == StorageType.Roamed)
			{
				Logger.Log($"[KeyValueStore.WriteString] {storageType} settings '{key}' saved");
			}
		}

		/// <summary>
		/// Writes a sibling .tmp file and renames it over the target, so the settings file is only
		/// ever replaced by a completely written one.
		/// </summary>
		private static void Save(NSDictionary settings, string settingsPath)
		{
			var tempPath = settingsPath + ".tmp";
			PropertyListParser.SaveAsXml(settings, new FileInfo(tempPath));
			File.Move(tempPath, settingsPath, true);
		}

		private static NSDictionary Load(string settingFilename)
		{
			if (!File.Exists(settingFilename))
			{
				// automatically create settings file
				var dict = new NSDictionary();
				Save(dict, settingFilename);
				return dict;
			}
			else
			{
				// A plist whose root is anything other than a dictionary, such as an array, is
				// rejected here.
				var dict = PropertyListParser.Parse(settingFilename) as NSDictionary;
				if (dict == null)
				{
					throw new ApplicationException("Plist not in expected dictionary format");
				}
				return dict;
			}
		}

		private static string ReadString(NSDictionary settings, string key, bool throwOnError)
		{
			// Only NSString values count, so a stored number or boolean falls through to the
			// fallbacks as if missing. A stored string for the two keys below overrides their
			// computed paths.
			var obj = settings.ObjectForKey(key);
			if (obj is NSString)
			{
				return obj.ToString();
			}

			switch (key)
			{
				case "ApplicationDataPath":
					return ApplicationDataPath;
				case "BaseInstallPath":
					return BaseInstallPath;
			}

			// Example: with key 'Foo' absent and throwOnError false, this logs and returns null;
			// with true it throws, which the defaultValue overload turns into its default.
			if (throwOnError)
			{
				throw new IndexOutOfRangeException("string entry not found in the store");
			}
			Logger.Log("[KeyValueStore.ReadString] string entry '" + key + "' not found. Return null");
			return null;
		}
	}
}
