using System.IO;
using ElteLix.AssetManagement.Configuration;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Sets up the asset management library for the agent: its data folder and its log.
    /// </summary>
    public static class AssetManagement
    {
        public static void InitializeSettings()
        {
            AssetManagementConfiguration.ApplicationDataDirectory = Path.Combine(LocalConfig.Current.ApplicationDataPath, "AssetManagement");
            ElteLix.AssetManagement.Library.Logging.Logger.SetLogger(new AssetManagementLoggerAdapter());
        }
    }
}
