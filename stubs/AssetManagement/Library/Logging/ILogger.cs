// Stand-in for the maker's ElteLix.AssetManagement library: the logger interface the host
// implements and hands to Logger.SetLogger.
namespace ElteLix.AssetManagement.Library.Logging
{
    public interface ILogger
    {
        void LogVerbose(string messageFormat, params object[] args);

        void Log(string messageFormat, params object[] args);
    }
}
