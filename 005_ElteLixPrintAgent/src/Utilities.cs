using System;
using System.IO;
using System.Text;
using ElteLix.Library;
using Newtonsoft.Json;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// File, path and JSON helpers of the print-agent library.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// True on macOS (and any Unix), as the core library decides it.
        /// </summary>
        public static bool MacOS => ElteLix.SecurePullPrint.Core.Utilities.MacOS;

        /// <summary>
        /// JobSender runs once and exits, so work it starts is done before it returns rather than
        /// left on the thread pool.
        /// </summary>
        public static bool JobProcessorLongRunning => false;

        /// <summary>
        /// The machine's DNS domain (empty when it has none), since dsquery is not available.
        /// </summary>
        public static string GetMacOsDomainName()
        {
            return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }

        public static string PathCombine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        public static void EnsureFolderCreated(string folder)
        {
            ElteLix.SecurePullPrint.Core.Utilities.EnsureFolderExists(folder);
        }

        public static bool DeleteFileNoThrow(string fileName)
        {
            return FileOperations.DeleteFileNoThrow(fileName);
        }

        public static bool DeleteDirectoryNoThrow(string directoryName, bool recursive)
        {
            return FileOperations.DeleteDirectoryNoThrow(directoryName, recursive);
        }

        public static string JsonSerialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T JsonDeserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Reads a file JsonWriteToFile wrote protected (the settings cache, which the service reads too).
        /// </summary>
        public static T JsonReadFromFile<T>(string fileName)
        {
            return JsonDeserialize<T>(Encoding.UTF8.GetString(SecurityUtil.Unprotect(File.ReadAllBytes(fileName))));
        }

        public static void JsonWriteToFile<T>(string fileName, T value, bool protect)
        {
            var json = JsonConvert.SerializeObject(value, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            if (protect) File.WriteAllBytes(fileName, SecurityUtil.Protect(Encoding.UTF8.GetBytes(json)));
            else File.WriteAllText(fileName, json);
        }

        /// <summary>
        /// Returns defaultValue when the file is missing or cannot be read.
        /// </summary>
        public static string StringReadFromFile(string fileName, string defaultValue)
        {
            try
            {
                return File.Exists(fileName) ? File.ReadAllText(fileName) : defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
