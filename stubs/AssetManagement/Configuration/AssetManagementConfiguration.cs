// Stand-in for the maker's ElteLix.AssetManagement library: the library's settings: a shared
// Default that callers Clone before changing, and the folder the library keeps its data in.
namespace ElteLix.AssetManagement.Configuration
{
    public class AssetManagementConfiguration
    {
        private AssetManagementConfiguration()
        {
        }

        /// <summary>
        /// Folder for the library's own data (collection profiles); null until the host sets it.
        /// </summary>
        public static string ApplicationDataDirectory { get; set; }

        public static AssetManagementConfiguration Default { get; } = new AssetManagementConfiguration();

        public SnmpConfiguration SnmpConfiguration { get; private set; } = new SnmpConfiguration();

        /// <summary>
        /// A deep copy: changing the clone leaves this configuration as it is.
        /// </summary>
        public AssetManagementConfiguration Clone()
        {
            return new AssetManagementConfiguration { SnmpConfiguration = SnmpConfiguration?.Clone() };
        }
    }
}
