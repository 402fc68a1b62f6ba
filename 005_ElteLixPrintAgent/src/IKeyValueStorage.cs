namespace ElteLix.PrintAgent
{
    public enum StorageType {
        Main,
        Volatile,
    }

    public interface IKeyValueStorage
    {
        string ReadString(StorageType storageType, string key, bool throwOnError = false);
        void WriteString(StorageType storageType, string key, string value);
    }
}
