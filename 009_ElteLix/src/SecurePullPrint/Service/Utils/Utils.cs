using System;
using System.IO;
using System.Runtime.InteropServices;
using ElteLix.SecurePullPrint.Core;
using Newtonsoft.Json;

namespace ElteLix.SecurePullPrint.Service.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Returns the name itself when no queue has it; else the name with the first 8 digits of the
        /// queue id ("Office_1a2b3c4d"), numbered ("Office_1a2b3c4d_2") while that is taken too.
        /// </summary>
        public static string GenerateUniqueQueueName(string queueName, Guid queueId, Func<string, bool> queueExists)
        {
            if (!queueExists(queueName))
            {
                return queueName;
            }

            var uniqueName = $"{queueName}_{queueId.ToString("N").Substring(0, 8)}";
            var candidate = uniqueName;
            for (int i = 2; queueExists(candidate); i++)
            {
                candidate = $"{uniqueName}_{i}";
            }

            return candidate;
        }

        /// <summary>
        /// Reads an object kept as JSON in a file; default (null) when the file is missing. With
        /// dontThrow a file that cannot be read is logged and also gives default.
        /// </summary>
        public static T LoadFromFile<T>(string path, bool dontThrow = false)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return default;
                }
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            catch (Exception ex) when (dontThrow)
            {
                Logger.LogError("[Utils.LoadFromFile] '{0}' not loaded: {1}", path, ex.Message);
                return default;
            }
        }

        /// <summary>
        /// Writes an object as JSON to a file, creating its folder. With dontThrow a failure is
        /// only logged.
        /// </summary>
        public static void SaveToFile<T>(string path, T value, bool dontThrow = false)
        {
            try
            {
                Utilities.EnsureParentFolderExists(path);
                File.WriteAllText(path, JsonConvert.SerializeObject(value));
            }
            catch (Exception ex) when (dontThrow)
            {
                Logger.LogError("[Utils.SaveToFile] '{0}' not saved: {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// The platform name sent with telemetry: "macOS", "Windows" or "Linux".
        /// </summary>
        public static string GetOSPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macOS";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "Windows";
            return "Linux";
        }
    }
}
