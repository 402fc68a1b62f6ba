using System;
using System.IO;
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
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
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

        public static T JsonReadFromFile<T>(string fileName)
        {
            return JsonDeserialize<T>(File.ReadAllText(fileName));
        }

        public static void JsonWriteToFile<T>(string fileName, T value, bool indented)
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None));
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
