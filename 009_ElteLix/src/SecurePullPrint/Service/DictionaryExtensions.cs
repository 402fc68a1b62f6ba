/*
 * Reads an entry from a string-to-string map and converts it to the requested type. It returns the
 * caller's default when the key is absent or when the conversion throws.
 */
using ElteLix.SecurePullPrint.Core;
using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service
{
    internal static class DictionaryExtensions
    {
        public static T TryGetValue<T>(this IDictionary<string,string> map, string key, T defaultValue = default, bool logMissingKey = false)
        {
            try
            {
                if (map.TryGetValue(key, out var result))
                {
                    // Convert.ChangeType parses the stored text, so "3" becomes 3 for int, while
                    // "abc" throws FormatException and the catch turns that into the default.
                    return (T)Convert.ChangeType(result, typeof(T));
                }

                if (logMissingKey)
                {
                    Logger.Log($"[DictionaryExtensions.TryGetValue] Warning, missing key {key}. Return default value {defaultValue}.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose($"[{nameof(DictionaryExtensions)}.{nameof(TryGetValue)}] Return default value due to conversion error '{ex.Message}'");
            }

            return defaultValue;
        }
    }
}
