/*
 * Reads and writes string values by key in a main or volatile store; Roamed, Default and
 * SettingsStore share Main's value, and ReadString's throwOnError defaults to false.
 */
namespace ElteLix.PrintAgent
{
    public enum StorageType {
        Main,
        Volatile,
        // Names other callers use for the main store
        Roamed = Main,
        Default = Main,
        SettingsStore = Main,
    }

    public interface IKeyValueStorage
    {
        string ReadString(StorageType storageType, string key, bool throwOnError = false);
        void WriteString(StorageType storageType, string key, string value);
    }
}
