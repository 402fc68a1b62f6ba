/*
 * Persists a single object as JSON, encoded to UTF-8 and passed through the service's
 * SecurityUtil.Protect before writing, and reverses those steps on load. Both methods take the
 * same lock and log and swallow every exception, so callers only ever see a default value or a
 * skipped save.
 */
using System;
using System.IO;
using System.Text;
using ElteLix.SecurePullPrint.Core;
using Newtonsoft.Json;

namespace ElteLix.SecurePullPrint.Service.Utils {
    /// <summary>
    /// One object kept as protected JSON (SecurityUtil.Protect) in one file.
    /// </summary>
    internal class SecureFileStore {
        private readonly string _filePath;
        private readonly object _lockObj = new object();

        public SecureFileStore(string filePath) {
            // The path is fixed for the store's lifetime and its folder is not created here, so a
            // missing folder makes every save fail and be logged.
            _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        }

        /// <summary>
        /// Default (null) when the file is missing or cannot be read.
        /// </summary>
        public T LoadFromFile<T>() {
            try {
                lock (_lockObj) {
                    if (!File.Exists(_filePath))
                        return default;

                    // Any failure to unprotect or deserialize goes to the catch below and yields
                    // default instead of an exception.
                    var json = Encoding.UTF8.GetString(SecurityUtil.Unprotect(File.ReadAllBytes(_filePath)));
                    return JsonConvert.DeserializeObject<T>(json);
                }
            }
            catch (Exception ex) {
                Logger.LogError("[SecureFileStore.LoadFromFile] '{0}' discarded: {1}", _filePath, ex.Message);
                return default;
            }
        }

        /// <summary>
        /// A null value deletes the file.
        /// </summary>
        public void SaveToFile<T>(T value) {
            try {
                lock (_lockObj) {
                    if (value == null) {
                        // File.Delete does nothing when the file is already missing, so saving
                        // null twice does not fail.
                        File.Delete(_filePath);
                        return;
                    }

                    File.WriteAllBytes(_filePath, SecurityUtil.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value))));
                }
            }
            catch (Exception ex) {
                Logger.LogError("[SecureFileStore.SaveToFile] '{0}' not saved: {1}", _filePath, ex.Message);
            }
        }
    }
}
