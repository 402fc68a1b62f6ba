// Stand-in for the maker's ElteLix.AssetManagement library: the library's logging hook. Every
// call is forwarded to the ILogger set with SetLogger; without one, nothing is written.
namespace ElteLix.AssetManagement.Library.Logging
{
    public static class Logger
    {
        private static volatile ILogger current;

        /// <summary>
        /// Sets the logger that receives the library's messages; null stops forwarding.
        /// </summary>
        public static void SetLogger(ILogger logger)
        {
            current = logger;
        }

        internal static void LogVerbose(string messageFormat, params object[] args)
        {
            current?.LogVerbose(messageFormat, args);
        }

        internal static void Log(string messageFormat, params object[] args)
        {
            current?.Log(messageFormat, args);
        }
    }
}
