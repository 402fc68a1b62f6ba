using ElteLix.SecurePullPrint.Service;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Where the agent finds the local secure print service (the service side is
    /// ServiceConfigurationHelper.GetServiceEndpoint).
    /// </summary>
    public static class SecurePrintServiceConfigHelper
    {
        /// <summary>
        /// Null while neither secure pull print nor direct print is enabled, since the service is
        /// then not running.
        /// </summary>
        public static string GetSecurePrintServiceEndPoint()
        {
            var settings = SettingsManager.Instance.Settings;
            if (settings.SecurePullPrint?.Enabled != true && settings.DirectPrint?.Enabled != true)
            {
                return null;
            }

            return ServiceConfigurationHelper.GetServiceEndpoint().ToString();
        }
    }
}
